namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC
{
    /// <summary>
    /// No answer came from the controller in time.
    /// </summary>
    public class CommunicationTimedOutException : TransportException
    {
        public CommunicationTimedOutException(string message) : base(message) { }
    }
}
