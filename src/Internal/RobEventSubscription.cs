namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Internal
{
    /// <summary>
    /// A subscription to the events of a controller value
    /// </summary>
    public class RobEventSubscription
    {
        public string Url { get; set; }

        public string Property { get; set; }

        public string Argument { get; set; }

        /// <summary>
        /// Poll time in ms
        /// </summary>
        public int PollTime { get; set; }

        /// <summary>
        /// Receives the events
        /// </summary>
        public Handler<RobotEventData> Handler { get; set; }

        /// <summary>
        /// True: only the newest waiting event is delivered. False: every event, in order.
        /// </summary>
        public bool Filter { get; set; }

        /// <summary>
        /// Transaction of the subscribe request
        /// </summary>
        public ushort Transaction { get; internal set; }

        /// <summary>
        /// The id the controller gave the subscription
        /// </summary>
        public uint GUID { get; internal set; }

        /// <summary>
        /// Forgets what the controller gave the subscription.
        /// </summary>
        public void Clear()
        {
            GUID = 0;
            Transaction = 0;
        }
    }
}
