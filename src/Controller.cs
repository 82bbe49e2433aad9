using DRAVEVIO.Robotics.Paint.Controller.IRC5.Internal;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5
{
    /// <summary>
    /// A robot controller, reached through its transport
    /// </summary>
    public class Controller
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Controller"/> class.
        /// </summary>
        /// <param name="transport">The transport to the controller</param>
        internal Controller(ITransport transport)
        {
            RCP = transport;
        }

        /// <summary>
        /// The transport to the controller
        /// </summary>
        public ITransport RCP { get; private set; }
    }
}
