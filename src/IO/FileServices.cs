namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    /// <summary>
    /// File services of one controller
    /// </summary>
    public class FileServices
    {
        internal FileServices(string host)
        {
            Host = host;
        }

        /// <summary>
        /// The host the file services were made for
        /// </summary>
        public string Host { get; private set; }
    }
}
