namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Internal
{
    /// <summary>
    /// The data of one event
    /// </summary>
    public class RobotEventData
    {
        public RobotEventData(string value)
        {
            Value = value;
        }

        /// <summary>
        /// The event's text
        /// </summary>
        public string Value { get; private set; }
    }
}
