namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Internal
{
    /// <summary>
    /// The connection to a robot controller
    /// </summary>
    public interface ITransport
    {
        /// <summary>
        /// True while connected
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// The controller host
        /// </summary>
        string Host { get; }

        /// <summary>
        /// The controller GUID, known once connected
        /// </summary>
        string GUID { get; }

        /// <summary>
        /// The controller url
        /// </summary>
        string Url { get; }

        /// <summary>
        /// The client id sent with each command
        /// </summary>
        uint CID { get; set; }

        /// <summary>
        /// The file services of the controller
        /// </summary>
        IO.FileServices.FileServices FileServices { get; }

        /// <summary>
        /// Connects to the controller.
        /// </summary>
        /// <returns>True when connected</returns>
        bool Connect();

        /// <summary>
        /// Sets the handler called when the connection is made or lost; only a weak reference to it is kept.
        /// </summary>
        /// <param name="handler">The handler</param>
        void AddConnectionChanged(Handler<ITransport, bool> handler);

        /// <summary>
        /// Reads a value.
        /// </summary>
        /// <returns>The HRESULT of the answer</returns>
        uint Get(string url, string property, string arguments, out string result);

        /// <summary>
        /// Writes a value.
        /// </summary>
        /// <returns>The HRESULT of the answer</returns>
        uint Set(string url, string property, string arguments, out string result);

        /// <summary>
        /// Writes a value, waiting at most timeout ms for each answer.
        /// </summary>
        /// <returns>The HRESULT of the answer</returns>
        uint Set(string url, string property, string arguments, out string result, int timeout);

        /// <summary>
        /// Sends a message to a queue.
        /// </summary>
        /// <returns>The HRESULT of the answer</returns>
        uint QSend(string url, string property, string arguments, out string result);

        /// <summary>
        /// Sends raw bytes to a queue.
        /// </summary>
        /// <returns>The HRESULT of the answer</returns>
        uint QSend(byte[] data, out string result);

        /// <summary>
        /// Subscribes to an event.
        /// </summary>
        /// <returns>True when the controller accepted it</returns>
        bool Subscribe(RobEventSubscription eventSubscription);

        /// <summary>
        /// Ends a subscription.
        /// </summary>
        void Unsubscribe(RobEventSubscription eventSubscription);
    }
}
