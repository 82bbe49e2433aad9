/*
 * Finds controllers on the network by sending a Netscan query over UDP and collecting the replies.
 * The constructor binds one receive socket per local IPv4 address and starts a background thread
 * that repeats Scan at a fixed interval. Each reply arrives on a socket callback, which adds a
 * newly seen controller, refreshes a known one, removes those that announce termination and drops
 * any that have not been seen within the timeout, raising NewController or DroppedController. The
 * controller list is shared between callback threads and readers and is touched only under its own
 * lock. Disposing stops the callbacks from re-arming and closes the sockets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using DRAVEVIO.Robotics.Paint.Controller.IRC5;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC
{
    /// <summary>
    /// Scanner
    /// </summary>
    public class Scanner : IDisposable
    {
        #region Properties

        /// <summary>
        /// Queries are sent to SENDPORT and replies are listened for on RECEIVEPORT.
        /// </summary>
        private const int SENDPORT = 5512, RECEIVEPORT = 5513;

        /// <summary>
        /// Milliseconds an entry may go without a repeat reply before _Receive removes it, compared
        /// against Environment.TickCount.
        /// </summary>
        private const int NETSCAN_TIMEOUT = 8000;

        /// <summary>
        /// Scan time for win32
        /// </summary>
        private const int SCANTIME_WIN32 = 2000;

        /// <summary>
        /// Scan time for WinCE
        /// </summary>
        private const int SCANTIME_WINCE = 10000;

        /// <summary>
        /// Replies from this source are recorded under CONTROLLER_INTERNAL_NETWORK_ADDRESS instead;
        /// see _Receive.
        /// </summary>
        private const string PIB_INTERNAL_NETWORK_ADDRESS = "192.168.136.9";

        private const string CONTROLLER_INTERNAL_NETWORK_ADDRESS = "192.168.126.1";

        #endregion

        #region Locals

        /// <summary>
        /// Cleared by Dispose and by the finalizer; once it is false, _Receive returns without
        /// starting another receive, which ends that socket's receive chain.
        /// </summary>
        private bool _listen;
        private Thread _thread;
        private List<ControllerInfo> _lstControllers;
        /// <summary>
        /// The receive sockets bound in the constructor, kept so Dispose can close them.
        /// </summary>
        private List<Socket> _sockets;

        /// <summary>
        /// State handed to each BeginReceiveFrom. Being a struct, it is copied into the callback;
        /// EndReceiveFrom rewrites the copy's EndPoint with the sender, and that copy is passed to
        /// the next receive.
        /// </summary>
        internal struct AyncReceive
        {
            public Socket Socket;
            public byte[] Buffer;
            public EndPoint EndPoint;
        }

        #endregion

        #region Events

        /// <summary>
        /// New controller detected
        /// </summary>
        public event Handler<ControllerInfo> NewController;

        /// <summary>
        /// Controller was not seen in a while and was removed
        /// </summary>
        public event Handler<ControllerInfo> DroppedController;

        #endregion

        /// <summary>
        /// Controllers
        /// </summary>
        public IList<ControllerInfo> Controllers
        {
            get
            {
                // The receive callbacks change the list from other threads, so a sorted copy is
                // handed out.
                lock (_lstControllers)
                {
                    // Sorting uses ControllerInfo's ordering and reorders the shared list itself,
                    // not just the returned copy.
                    _lstControllers.Sort();
                    return new List<ControllerInfo>(_lstControllers).AsReadOnly();
                }
            }
        }

        #region Constructor and Finalizer

        /// <summary>
        /// Creates a new Scanner
        /// </summary>
        public Scanner()
        {
            _listen = true;

            _lstControllers = new List<ControllerInfo>();
            _sockets = new List<Socket>();

            try
            {
                IPHostEntry thisHost;
                try
                {
                    // If the local host cannot be resolved, the constructor returns here with no
                    // sockets and before the thread is started, so this scanner neither listens
                    // nor scans by itself.
                    thisHost = Dns.GetHostEntry(Dns.GetHostName());
                }
                catch
                {
                    return;
                }
                foreach (IPAddress address in thisHost.AddressList)
                {
                    try
                    {
                        // Only IPv4 addresses get a socket. A failure on one address is logged,
                        // and the loop goes on with the next.
                        if (address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            Socket s;

                            s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                            // ReuseAddress lets the bind succeed while other sockets hold the same
                            // address and port.
                            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                            IPEndPoint recIpEp = new IPEndPoint(address, RECEIVEPORT);
                            s.Bind(recIpEp);
                            _sockets.Add(s);

                            AyncReceive ar = new AyncReceive();
                            ar.Socket = s;
                            // Every reply on this socket is read into this one 1500-byte buffer,
                            // which is reused for each receive.
                            ar.Buffer = new byte[1500];
                            ar.EndPoint = recIpEp;
                            s.BeginReceiveFrom(ar.Buffer, 0, ar.Buffer.Length, SocketFlags.None, ref ar.EndPoint, new AsyncCallback(_Receive), ar);
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.Exception(exc);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }

            // Being a background thread, it does not keep the process alive.
            _thread = new Thread(DoJob);
            _thread.Name = "Scanner:DoJob";
            _thread.IsBackground = true;
            _thread.Priority = ThreadPriority.BelowNormal;
            _thread.Start();
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~Scanner()
        {
            _listen = false;
        }

        #endregion

        /// <summary>
        /// Scans
        /// </summary>
        public void Scan()
        {
            try
            {
                try
                {
                    // The lookup result is unused; it only gates the send, and a failed lookup is
                    // logged with no query sent.
                    Dns.GetHostEntry(Dns.GetHostName());
                }
                catch (Exception exc)
                {
                    Log.Exception(exc);
                    return;
                }

                string address = Environment.GetEnvironmentVariable("NETSCAN_ADDRESS");
                // Setting NETSCAN_ADDRESS sends the query to that single address instead of the
                // broadcast address. A value that IPAddress.Parse rejects throws, and the outer
                // catch logs it.
                IPEndPoint sndIpEp = new IPEndPoint(String.IsNullOrEmpty(address) ? IPAddress.Broadcast : IPAddress.Parse(address), SENDPORT);
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                    // Broadcast must be enabled to send to the broadcast address. Connect on a UDP
                    // socket only fixes the default destination for Send.
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                    s.Connect(sndIpEp);

                    try
                    {
                        // The request text is Netscan; then 13 as two lowercase hex digits, which
                        // is 0d, then the WhoIsThere value as a decimal integer, each field ended
                        // by a semicolon.
                        StringBuilder request = new StringBuilder();
                        request.Append("Netscan;");
                        request.Append(String.Format("{0:x2}", 13));
                        request.Append(";");
                        request.Append((int)NetscanMessageType.WhoIsThere);
                        request.Append(";");
                        s.Send(Encoding.GetEncoding(1252).GetBytes(request.ToString()));
                    }
                    catch (Exception exc)
                    {
                        Log.Exception(exc);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }

        /// <summary>
        /// Receives the specified ar.
        /// </summary>
        /// <param name="ar">The ar.</param>
        private void _Receive(IAsyncResult ar)
        {
            // After Dispose or finalization, the callback returns without re-arming, so nothing
            // more is received on this socket.
            if (!_listen)
            {
                return;
            }

            AyncReceive asyncReceive = (AyncReceive)ar.AsyncState;

            try
            {
                int bytes = asyncReceive.Socket.EndReceiveFrom(ar, ref asyncReceive.EndPoint);

                string str = asyncReceive.EndPoint.ToString();
                // Cutting at the last colon drops the port from the endpoint text and leaves just
                // the host address.
                str = str.Substring(0, str.LastIndexOf(':'));

                if (str.Equals(PIB_INTERNAL_NETWORK_ADDRESS))
                {
                    /**
                     * Workaround for the fixed PIB IP address.
                     * Actual controller address is 192.168.126.1
                     */
                    str = CONTROLLER_INTERNAL_NETWORK_ADDRESS;
                }

                string s = Encoding.GetEncoding(1252).GetString(asyncReceive.Buffer, 0, bytes);
                
                // ControllerInfo parses the reply text. A reply that yields a GUID is treated as a
                // controller announcement; anything else is checked below for a Netscan message.
                ControllerInfo ci = new ControllerInfo(str, s);
                
                // NewController and DroppedController handlers run here, on the socket callback
                // thread, while the list lock is held.
                lock (_lstControllers)
                {
                    if (!String.IsNullOrEmpty(ci.GUID))
                    {
                        // Contains and IndexOf go by ControllerInfo's own equality, so a repeat
                        // reply from a known controller refreshes LastSeen on the stored entry
                        // instead of adding a second one.
                        if (!_lstControllers.Contains(ci))
                        {
                            _lstControllers.Add(ci);
                            if (NewController != null)
                            {
                                NewController(ci);
                            }
                        }
                        else
                        {
                            int index = _lstControllers.IndexOf(ci);
                            if (index != -1)
                            {
                                _lstControllers[index].LastSeen = Environment.TickCount;
                            }
                        }
                    }
                    else
                    {
                        // The pattern reads a hex Length field and a decimal Type field, so a
                        // reply such as Netscan;0d;5; gives Type 5. An empty Type makes
                        // Int32.Parse throw, and the catch below logs it.
                        Match m = Regex.Match(s, "Netscan;(?<Length>[\\dabcfed]*); ?(?<Type>[\\d]*)");
                        if (m.Success)
                        {
                            int messageType = Int32.Parse(m.Groups["Type"].Value);

                            // Message types other than the two terminate kinds are ignored.
                            switch (messageType)
                            {
                                // A terminate message removes every entry for the sending host and
                                // raises DroppedController for each.
                                case (int)NetscanMessageType.TerminateWarmstart:
                                case (int)NetscanMessageType.TerminatePowerDown:
                                    // Walking backwards keeps RemoveAt from shifting entries that
                                    // have not been visited yet.
                                    for (int i = _lstControllers.Count - 1; i >= 0; --i)
                                    {
                                        ControllerInfo controllerInfo = _lstControllers[i];
                                        if (controllerInfo.Host.Equals(ci.Host))
                                        {
                                            _lstControllers.RemoveAt(i);
                                            FireDroppedController(controllerInfo, s);
                                        }
                                    }
                                    break;
                            }                        
                        }
                    }

                    // Times out anyway...
                    for (int i = _lstControllers.Count - 1; i >= 0; --i)
                    {
                        ControllerInfo controllerInfo = _lstControllers[i];
                        // Expiry runs only when some datagram arrives. An entry last seen at tick
                        // 100000 is removed by the first reply processed after tick 108000.
                        if (controllerInfo.LastSeen + NETSCAN_TIMEOUT < Environment.TickCount)
                        {
                            _lstControllers.RemoveAt(i);
                            FireDroppedController(controllerInfo, String.Format("Netscan timeout : {0} < {1}", controllerInfo.LastSeen + NETSCAN_TIMEOUT, Environment.TickCount));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }

            // The receive is re-armed even after an exception, so one bad datagram does not stop
            // listening on this socket.
            asyncReceive.Socket.BeginReceiveFrom(asyncReceive.Buffer, 0, asyncReceive.Buffer.Length, SocketFlags.None, ref asyncReceive.EndPoint, new AsyncCallback(_Receive), asyncReceive);
        }

        /// <summary>
        /// Fires the dropped controller event.
        /// </summary>
        /// <param name="controllerInfo">Controller information</param>
        /// <param name="msg">The message</param>
        private void FireDroppedController(ControllerInfo controllerInfo, string msg)
        {
            // With no handler attached, the drop is neither logged nor reported.
            if (DroppedController != null)
            {
                Log.Msg(Log.Severity.Debug, GetType().ToString() + String.Format("Firing 'DroppedController' : {0}, Reason: {1}", controllerInfo.RawValue, msg));
                DroppedController(controllerInfo);
            }
        }

        /// <summary>
        /// Does the job
        /// </summary>
        private void DoJob()
        {
            try
            {
                while (true)
                {
                    // Each pass sends one query, then waits 10 seconds on Windows CE or 2 seconds
                    // elsewhere before the next.
                    Scan();
                    if (Environment.OSVersion.Platform == PlatformID.WinCE)
                    {
                        Thread.Sleep(SCANTIME_WINCE);

                    }
                    else
                    {
                        Thread.Sleep(SCANTIME_WIN32);
                    }
                }
            }
            catch
            {
                // Any exception, including the abort from Dispose, leaves the loop; the thread
                // waits once more and then ends.
                Thread.Sleep(SCANTIME_WIN32);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Receive sockets are closed, else they keep taking the replies that a later scanner
            // waits for; pending receives end at their callback.
            _listen = false;
            try
            {
                foreach (Socket s in _sockets)
                {
                    s.Close();
                }
                // Abort ends the scan loop through the catch in DoJob.
                _thread.Abort();
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }

        #endregion
    }
}
