/*
 * An exception carrying a message plus an optional host string and numeric code, stored in the
 * base HResult.
 */
using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC
{
    public class TransportException : Exception
    {
        /// <summary>
        /// Stays empty unless the three-argument constructor sets it.
        /// </summary>
        public string Host = string.Empty;
        public TransportException(string message) : base(message) { }
        public TransportException(string message, string host, int hres) : base(message)
        {
            this.Host = host;
            base.HResult = hres;
        }
        public TransportException(string message, Exception innerException) : base(message, innerException) { }
    }
}
