using System;

using DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5
{
    /// <summary>
    /// A controller as its Netscan reply describes it
    /// </summary>
    public class ControllerInfo : IComparable<ControllerInfo>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerInfo"/> class from a Netscan message.
        /// </summary>
        /// <param name="host">The address the message came from</param>
        /// <param name="rawValue">The message text: "Netscan;length;type;" then pairs "parameter;value;"</param>
        public ControllerInfo(string host, string rawValue)
        {
            Host = host;
            RawValue = rawValue;
            GUID = String.Empty;
            LastSeen = Environment.TickCount;

            string[] parts = rawValue.Split(';');
            if (parts[0] != "Netscan")
            {
                return;
            }
            for (int i = 3; i + 1 < parts.Length; i += 2)
            {
                int parameter;
                if (!Int32.TryParse(parts[i], out parameter))
                {
                    return;
                }
                if (parameter == (int)NetscanParameterType.NetScanParameterTypeSystemID)
                {
                    GUID = parts[i + 1];
                }
                else if (parameter == (int)NetscanParameterType.NetScanParameterTypeCtrlType)
                {
                    Virtual = parts[i + 1] == "1";
                }
            }
        }

        public string Host { get; private set; }

        /// <summary>
        /// The system id; empty when the message has none
        /// </summary>
        public string GUID { get; private set; }

        /// <summary>
        /// True for a virtual controller
        /// </summary>
        public bool Virtual { get; private set; }

        /// <summary>
        /// The message as received
        /// </summary>
        public string RawValue { get; private set; }

        /// <summary>
        /// Environment.TickCount when the controller was last heard from
        /// </summary>
        public int LastSeen { get; set; }

        public override bool Equals(object obj)
        {
            ControllerInfo other = obj as ControllerInfo;
            return other != null && Host == other.Host && GUID == other.GUID;
        }

        public override int GetHashCode()
        {
            return Host.GetHashCode() ^ GUID.GetHashCode();
        }

        /// <summary>
        /// Orders by host, then GUID.
        /// </summary>
        public int CompareTo(ControllerInfo other)
        {
            int result = String.CompareOrdinal(Host, other.Host);
            return result != 0 ? result : String.CompareOrdinal(GUID, other.GUID);
        }
    }
}
