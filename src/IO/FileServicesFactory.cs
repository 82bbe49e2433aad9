namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    /// <summary>
    /// Makes file services
    /// </summary>
    public static class FileServicesFactory
    {
        /// <summary>
        /// Creates the file services of a controller.
        /// </summary>
        /// <param name="host">The controller host</param>
        /// <returns>The file services</returns>
        public static FileServices CreateControllerFileServices(string host)
        {
            return new FileServices(host);
        }
    }
}
