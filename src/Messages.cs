/*
 * Declares two internal enumerations: the kinds of netscan messages, and the parameter kinds those
 * messages can name.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC
{
    internal enum NetscanMessageType
    {
        /// <summary>
        /// Undefined is the default value 0, so an unassigned field of this type reads as
        /// Undefined.
        /// </summary>
        Undefined,
        HereIam,
        IamAlive,
        TerminateWarmstart,
        TerminatePowerDown,
        WhoIsThere,
        WhoIsThereDirected,
        AreYouAlive
    }

    internal enum NetscanParameterType
    {
        NetScanParameterTypeUndefined,
        NetScanParameterTypeCtrlName,
        NetScanParameterTypeCtrlID,
        NetScanParameterTypeSystemName,
        NetScanParameterTypeSystemID,
        NetScanParameterTypeReleasePath,
        /// <summary>
        /// The explicit 7 skips value 6: ReleasePath is 5, and the later members count up from 7,
        /// ending with CtrlType at 17.
        /// </summary>
        NetScanParameterTypeMajorVersion = 7,
        NetScanParameterTypeMinorVersion,
        NetScanParameterTypeMACAddress,
        NetScanParameterTypeDirectedIPAddress,
        NetScanParameterTypeCommPortNumber,
        NetScanParameterTypeCtrlLevel,
        NetScanParameterTypeForwarded2,
        NetScanParameterTypeIPAddress,
        NetScanParameterTypeRevision,
        NetScanParameterTypeCompatibilityRevision,
        NetScanParameterTypeCtrlType
    }
}
