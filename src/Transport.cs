using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using DRAVEVIO.Robotics.Paint.Threading;
using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Internal;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC.Internal;
using DRAVEVIO.Robotics.Paint.IO.FileServices;
using DRAVEVIO.Robotics.Paint.Collections;
using System.Threading;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC
{
    internal partial class Transport : ITransport
    {
        private bool _ayaRecived = false;
        private static object _lockObject = new Object();
        private object _ayaEventLock = new object();
        /// <summary>
        /// This is the limit on jobs queued on the unfiltered event worker thread.
        /// </summary>
        private const int _MaxEventsQueuedOnUnfilteredQueue = 25;
        private const int _EventThreads = 4;
        private const int _MemoryBuilderSize = 8192;
        /// <summary>
        /// No of retries before connection is declared to be lost
        /// </summary>
        private const int _Connection_Retries = 4;

        /// <summary>
        /// Offset of variable CauseOfTransmission in the RAM part of a response message
        /// </summary>
        private const int _offsetRAMCauseOfTrans = 14;
        /// <summary>
        /// Offset of Service in RLM part of a response message
        /// </summary>
        private const int _offsetRLMService = 10;
        /// <summary>
        /// Offset of variable Control1 in the RAM part of a response message
        /// </summary>
        private const int _offsetRAMControl1 = 16;
        /// <summary>
        /// Offset of variable Control2 in the RAM part of a response message
        /// </summary>
        private const int _offsetRAMControl2 = 20;
        /// <summary>
        /// Offset of variable Length in the RLM part of a response message
        /// </summary>
        private const int _offsetRLMLength = 4;
        /// <summary>
        /// Offset of variable Transaction in the RLM part of a response message
        /// </summary>
        private const int _offsetRLMTransaction = 8;

        /// <summary>
        /// Timeout for answer from the controller in ms
        /// </summary>
        private const int _TimeoutRobResponse = 8000;
        /// <summary>
        /// Timeout to keep messages in the internal queue
        /// </summary>
        private const int _TimeoutQueueKeep = 8000;
        /// <summary>
        /// Max number of resend tries
        /// </summary>
        private const int _CommandRetries = 6;
        /// <summary>
        /// Server poll speed in ms
        /// </summary>
        private const int _SocketPollRate = 10;
        /// <summary>
        /// Defines controller AYA loss timeout
        /// </summary>
        private const int _ControllerAYATimeout = 4000;
        /// <summary>
        /// This is the AYA checker's sleep between checks. Three missed periods take about 90
        /// seconds.
        /// </summary>
        private const int _ControllerAYATimeoutLocal = 30000;
        /// <summary>
        /// RLM header size
        /// </summary>
        private const int _RLMHdrSize = 12;
        /// <summary>
        /// RAM header size
        /// </summary>
        private const int _RAMHdrSize = 12;
        /// <summary>
        /// RAD header size
        /// </summary>
        private const int _RADHdrSize = 4;
        /// <summary>
        /// Max number of heartbeats lost before reporting a connection loss
        /// </summary>
        private const int _AYACount = 3;
        /// <summary>
        /// Communication port
        /// </summary>
        private const int _port = 5515;

        /// <summary>
        /// Types of RLM messages
        /// </summary>
        enum RLMType : byte
        {
            Undefined = 0,
            Request = 1,
            Response = 2,
            Send = 3,
            AYA = 4,
            Reserved = 5,
            Control = 6,
            DIPC = 7
        }
        /// <summary>
        /// Types of RAM messages
        /// </summary>
        enum RAMCauseOfTransmission : int
        {
            /// <summary>
            /// Only the low byte is sent, at RAM offset 2, which is frame offset 14.
            /// </summary>
            Undefinied = 0x00,
            CyclicEvent = 0x01,
            SpontEvent = 0x02,
            GI = 0x03,
            Cmd = 0x04,
            Response = 0x05,
            AYA = 0x07,
            Reconnected = 0x08
        }
        /// <summary>
        /// Types of RAD format
        /// </summary>
        enum RADFormat : byte
        {
            /// <summary>
            /// The format is sent as the RAD type byte. FormatType_7 also changes the property byte
            /// to 0x20 and the RLM type to DIPC.
            /// </summary>
            FormatType_1 = 0x01,
            FormatType_2 = 0x02,
            FormatType_3 = 0x03,
            FormatType_4 = 0x04,
            FormatType_5 = 0x05,
            FormatType_6 = 0x06,
            FormatType_7 = 0x07
        }

        /// <summary>
        /// Received data is accumulated in this buffer
        /// </summary>
        private MemoryBuilder _memoryBuilder;
        /// <summary>
        /// Responses are received on this list
        /// </summary>
        private List<Internal.RobResponse> _robResponses;

        /// <summary>
        /// Contains all active event subscriptions on this communication protocol
        /// </summary>
        private List<RobEventSubscription> _robEventSubscriptions;

        /// <summary>
        /// Internal event processing worker thread
        /// </summary>
        private WorkerThread _workerThreadEventProcessing;
        /// <summary>
        /// Internal event processing thread pool
        /// </summary>
        private ThreadPool<ProcessEventData> _threadPoolEventProcessing;
        /// <summary>
        /// File services
        /// </summary>
        private IO.FileServices.FileServices _fileServices;
        /// <summary>
        /// Used for storing the transaction number for sent messages
        /// </summary>
        private ushort _transaction;
        /// <summary>
        /// Contains information about the IP address and port number of the remote device for a Socket.
        /// </summary>
        private IPEndPoint _ipEndPoint;

        /// <summary>
        /// CID is sent in both control words of every RAD message and starts at 0.
        /// </summary>
        private uint CID { get; set; }

        public string GUID { get; private set; }

        public string Host { get; private set; }

        public string Url { get; private set; }

        internal Transport(IPAddress host) :
            this(host, _port, null)
        {
            // The chained constructor has already run with null file services. This replaces them
            // with controller file services for the host.
            _fileServices = IO.FileServices.FileServicesFactory.CreateControllerFileServices(host.ToString());
        }
        /// <summary>
        /// Constructor for the type of communication protocol that support the RAP rapid control program
        /// </summary>
        /// <param name="host">The host to connect to</param>
        /// <param name="port">The port to connect to</param>
        /// <param name="fileServices">File services. Can be null for non file services connections</param>
        internal Transport(IPAddress host, int port, IO.FileServices.FileServices fileServices)
        {
            Log.Msg(Log.Severity.Information, GetType().ToString() + "::RobotCommunicationProtocol(host='" + host + "')");
            _memoryBuilder = new MemoryBuilder(_MemoryBuilderSize);
            m_Port = port;
            _connected = false;
            _refCount = 0;
            m_Handler = null;
            // Create an event processing worker thread with an upper limit of _MaxEventsQueuedOnUnfilteredQueue system events
            _workerThreadEventProcessing = new WorkerThread(_MaxEventsQueuedOnUnfilteredQueue);
            _workerThreadEventProcessing.EventOnDifferentThread = false;
            _workerThreadEventProcessing.Start();
            // Create a thread poll with _EventThreads worker threads for event processing
            _threadPoolEventProcessing = new ThreadPool<ProcessEventData>(_EventThreads);
            // Initialize event sync objects
            _manualResetEventData = new ManualResetEvent(false);
            _autoResetEventEvent = new AutoResetEvent(false);
            _autoResetEventCommunicationRestarted = new AutoResetEvent(false);
            _data = new List<Internal.RobResponse>();
            _transaction = 0;
            _buffer = new byte[4096];
            Host = host.ToString();
            Url = host.ToString();
            CID = 0;
            _robResponses = new List<Internal.RobResponse>();
            _robEventSubscriptions = new List<RobEventSubscription>();
            _queueEvent = new Queue<RobData>();
            _fileServices = fileServices;
        }

        /// <summary>
        /// This is the last reported state, not a live check of the socket.
        /// </summary>
        bool ITransport.Connected
        {
            get { return this._connected; }
        }

        /// <summary>
        /// Connects and starting transaction AYA loss, data and events polling  threads. Forces connection handling from multiple clients to be executed serially.
        /// </summary>
        /// <returns>True if all threads are started. False otherwise</returns>
        private bool Connect()
        {
            // The lock object is static, so connects from every Transport instance run one at a
            // time. They share it with every AYA checker.
            lock (_lockObject)
            {
                // Check if the threads are not yet active - then start them...
                if (!_connected)
                {
                    try
                    {
                        Connect(true);
                    }
                    catch (TransportException ex)
                    {
                        throw ex;
                    }
                    // Start AYA loss detector
                    StartAya();
                }
                return this._connected;
            }
        }

        /// <summary>
        /// Connects and starting transaction AYA loss, data and events polling threads if flag is set
        /// </summary>
        /// <param name="startThreads">Flag indicating if system/event polling threads should be started</param>
        /// <returns>True if threads are started. False otherwise.</returns>
        /// <exception cref="TransportException" />
        private bool Connect(bool startThreads)
        {
            IPAddress ipAddress;
            IPHostEntry ipHostEntry;
            IList<RobData> list;
            uint result;
            try
            {
                if (_socket == null)
                {
                    _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        _socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);
                        // Send and receive timeouts of 1000 ms are set only off Windows CE. A
                        // failure to set options is logged and the connect goes on.
                        if (System.Environment.OSVersion.Platform != PlatformID.WinCE)
                        {
                            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 1000);
                            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 1000);
                        }
                    }
                    catch (Exception e3)
                    {
                        Log.Exception(e3);
                    }
                }
                ipAddress = IPAddress.Parse(Host);
                if (ipAddress == null)
                {
                    ipHostEntry = Dns.GetHostEntry(Host);
                    if (ipHostEntry.AddressList.Length == 0)
                    {
                        throw new TransportException(this.GetType().ToString() + "::Connect(): Host='" + Host + "') - Unknown host");
                    }
                    ipAddress = ipHostEntry.AddressList[0];
                }
                // Create and connect the socket...
                if (_ipEndPoint == null)
                {
                    // The endpoint is created only once and reused on every reconnect.
                    _ipEndPoint = new IPEndPoint(ipAddress, m_Port);
                }
                try
                {
                    // An already connected socket is reused as is. On a failed connect the socket
                    // is closed and nulled, so the next attempt builds a new one.
                    if ((_socket != null) && (!_socket.Connected))
                    {
                        _socket.Connect(_ipEndPoint);
                    }
                }
                catch
                {
                    if (_socket != null)
                    {
                        _socket.Close();
                        _socket = null;
                    }
                    throw;
                }


                // Send system connection request
                SendRAMMsg(null, RAMCauseOfTransmission.Cmd, 0, 0x01, 0x00, RLMType.Control);
                // Wait for reply...
                _socket.Receive(_buffer);
                result = 0;
                list = ParseData(ref _buffer, ref result);
                // A set high bit, read as a negative int, marks failure. Only the code checked
                // below becomes an exception. Any other failure disconnects and returns false.
                if (((int)result) < 0)
                {
                    Disconnect();
                    if (result == 0xC0048411)
                    {
                        throw new TransportException("Max connection limit reached.", Host, (int)result);
                    }
                    return false;
                }
                // The first parsed item carries the GUID as code page 1252 text. NUL padding is
                // trimmed from both ends. An empty list throws here.
                GUID = System.Text.Encoding.GetEncoding(1252).GetString(list[0].RawData, 0, list[0].RawData.Length).Trim(new char[] { '\x0000' });
                if (startThreads)
                {
                    // The async receive loop must already run before Fire_ConnectionChanged below.
                    // Resubscribing waits for replies that only this loop reads.
                    _socket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.None, new AsyncCallback(OnDataReceived), _buffer);
                    // Any earlier event thread is aborted so only one thread drains _queueEvent.
                    if (_threadEventProcessing != null)
                        _threadEventProcessing.Abort();
                    _threadEventProcessing = new System.Threading.Thread(new ThreadStart(threadEventProcessing));
                    _threadEventProcessing.Name = "EventProcessing";
                    _threadEventProcessing.IsBackground = true;
                    _threadEventProcessing.Start();
                }
                lock (_ayaEventLock)
                {
                    _ayaMiss = 0;
                }
                // Reporting connected also resubscribes every stored subscription. Each may wait
                // up to 8000 ms while the connect lock is held.
                Fire_ConnectionChanged(true);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                throw;
            }
        }
        /// <summary>
        /// Decide if connection is active
        /// </summary>
        private bool NoAya
        {
            get
            {
                if (_ayaMiss >= _AYACount)
                    return true;
                return false;
            }
        }
        /// <summary>
        /// Start AYA loss thread
        /// </summary>
        private void StartAya()
        {
            // Only the newest AYA thread goes on; one still sleeping from an earlier connection ends
            int ayaThread = ++_ayaThread;
            ThreadPool.QueueUserWorkItem(
                obj =>
                {
                    // Each new checker clears the cancel flag that a previous Disconnect set. An
                    // older checker is stopped by the thread number instead.
                    IsAyaCanceled = false;
                    Log.Msg(Log.Severity.Debug, "Aya thread started.");
                    while (!IsAyaCanceled)
                    {
                        // Checks run every 30000 ms, not every 4000 ms. _ayaRecived must be set
                        // again within each period or it counts as a miss.
                        System.Threading.Thread.Sleep(_ControllerAYATimeoutLocal);
                        if (ayaThread != _ayaThread)
                            break;
                        lock (_lockObject)
                        {
                            if (!_ayaRecived)
                            {
                                _ayaMiss++;
                                // The third consecutive miss, about 90 seconds without an AYA,
                                // disconnects. Disconnect sets the cancel flag, so this thread
                                // then ends.
                                if (NoAya && _ayaMiss == _AYACount)
                                {
                                    Log.Msg(Log.Severity.Error, string.Format("No aya messages for: '{0}' status: {1}", Host, _connected));
                                    Disconnect();
                                }
                            }
                            else
                            {
                                _ayaMiss = 0;

                            }
                            // The flag is cleared every period so each AYA counts for one period
                            // only.
                            _ayaRecived = false;
                        }
                        if (IsAyaCanceled)
                            break;
                    }
                    Log.Msg(Log.Severity.Debug, "Aya thread stopped.");
                });
        }

        /// <summary>
        /// Disconnects from the remote device; cancels the AYA loss detector; closes socket communication
        /// </summary>
        private void Disconnect()
        {
            try
            {
                // Cancelling first stops the checker from acting on a connection that is being
                // torn down.
                IsAyaCanceled = true;
                // Partial frame bytes are discarded so they are never joined with data from a new
                // connection.
                if (_memoryBuilder != null)
                    _memoryBuilder.Empty();
                // End the connection with this remote object...
                if (_socket == null)
                    return;
                try
                {
                    _socket.Shutdown(SocketShutdown.Both);
                }
                finally
                {
                    // Close runs even when Shutdown throws. Nulling the socket makes the next
                    // Connect create a fresh one.
                    _socket.Close();
                    _socket = null;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            finally
            {
                // This runs even on the early return with no socket, so a disconnect is always
                // reported.
                Fire_ConnectionChanged(false);
            }
        }
        /// <summary>
        /// Assign an event handler to connection state change events
        /// </summary>
        /// <param name="handler"></param>
        void ITransport.AddConnectionChanged(Handler<ITransport, bool> handler)
        {
            // Only one handler is kept, and a new call replaces it. The weak reference does not
            // keep the delegate alive, so notifications stop once the caller lets it go.
            m_Handler = new WeakReference(handler);
        }

        /// <summary>
        /// Fires off connection changed events
        /// </summary>
        /// <param name="connected"></param>
        private void Fire_ConnectionChanged(bool connected)
        {
            Log.Msg(Log.Severity.Information, GetType().ToString() + "::Fire_ConnectionChanged connected='" + connected.ToString() + "'");
            // The flag is updated before the handler runs, so the handler sees the new state.
            // Handler exceptions are only logged.
            this._connected = connected;
            try
            {
                if (m_Handler != null && m_Handler.Target != null)
                {
                    ((Handler<ITransport, bool>)m_Handler.Target)(this, connected);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            if (connected)
            {
                lock (_robEventSubscriptions)
                {
                    foreach (RobEventSubscription eventSubscription in _robEventSubscriptions)
                    {
                        SubscribeInternal(eventSubscription);
                    }
                }
            }
        }
        /// <summary>
        /// Method to start the communication again... 
        /// Used after a CF_WIFI_WorkAround
        /// </summary>
        /// <param name="data"></param>
        private void RestartCommunication(object data)
        {
            Transport rap = data as Transport;
            if (data == null)
                return;
            // Connect...
            rap.Connect(false);
            // Connect(false) starts no second receive loop or event thread. Waiters on the restart
            // event are then released.
            _autoResetEventCommunicationRestarted.Set();
        }
        private void OnDataReceived(IAsyncResult ar)
        {
            try
            {
                try
                {
                    Int32 bytesRead = _socket.EndReceive(ar);
                    // A zero-byte read means the remote side closed the connection.
                    if (bytesRead <= 0)
                    {
                        Disconnect();
                        return;
                    }
                    _memoryBuilder.Append(_buffer, bytesRead);
                    // Parse received data
                    Int32 indexOfSignature=-1;
                    while ((indexOfSignature=_memoryBuilder.IndexOf(new byte[] { 0xa1,0xa2})) != -1 && _memoryBuilder.Length > _offsetRAMCauseOfTrans)
                    {
                        // Bytes available from the start of this message
                        Int64 available = _memoryBuilder.Length - indexOfSignature;
                        // Fewer than 15 bytes from the signature cannot yet show the
                        // cause-of-transmission byte at offset 14, so wait for more data.
                        if (available <= _offsetRAMCauseOfTrans)
                        {
                            break;
                        }
                        // Retrieve the length of the response message
                        UInt32 length = (UInt32)_memoryBuilder[indexOfSignature + _offsetRLMLength] << 0x18 | (UInt32)_memoryBuilder[indexOfSignature + _offsetRLMLength + 1] << 0x10 | (UInt32)(_memoryBuilder[indexOfSignature + _offsetRLMLength + 2] << 8) | _memoryBuilder[indexOfSignature + _offsetRLMLength + 3];

                        // A message always holds at least the RLM header
                        if (length < _RLMHdrSize)
                        {
                            // Removing the signature bytes as well stops the same bad header from
                            // being found again on the next pass.
                            _memoryBuilder.Remove(0, indexOfSignature + 2);
                            _memoryBuilder.TruncBeforeSignature(new byte[] { 0xa1, 0xa2 });
                            continue;
                        }

                        // Have we received enough bytes yet to make a full message
                        if (available < length)
                        {
                            // Only an incomplete AYA is handled early. Any other incomplete
                            // message stays in the buffer until the next receive completes it.
                            if (_memoryBuilder[indexOfSignature + _offsetRAMCauseOfTrans] != (Int32)RAMCauseOfTransmission.AYA)
                            {
                                break;
                            }
                            // An AYA shorter than its declared length is parsed with just the
                            // bytes that have arrived.
                            length = (UInt32)available;
                        }
                        // Length counts from the signature. Example: signature at index 3 and
                        // length 44 copies bytes 3 to 46, and the removal drops 47 bytes, the 3
                        // junk bytes in front included.
                        byte[] rspData = _memoryBuilder.Get(indexOfSignature, (Int32)length);
                        _memoryBuilder.Remove(0, (Int32)(indexOfSignature + length));
                        UInt32 result = 0;
                        IList<RobData> response = ParseData(ref rspData, ref result);
                        // Do we have any data in the queue for the application
                        if (response != null)
                        {
                            // Append the received data to the queue
                            lock (_data)
                            {
                                foreach (RobData robData in response)
                                {
                                    Internal.RobResponse robResponse = new Internal.RobResponse(robData);
                                    _data.Add(robResponse);
                                }
                            }
                        }
                        // The event follows the whole queue, not just this message, so waiters
                        // wake while any response is still unclaimed.
                        if (_data.Count > 0)
                        {
                            // Notify the application that new data is available
                            _manualResetEventData.Set();
                        }
                        else
                        {
                            _manualResetEventData.Reset();
                        }
                        // Drop anything preceding the next message signature
                        _memoryBuilder.TruncBeforeSignature(new byte[] { 0xa1, 0xa2 });
                    }
                    // Reading continues only because each callback re-arms the receive. A path
                    // that returns without this ends reception.
                    _socket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.None, new AsyncCallback(OnDataReceived), _buffer);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    try
                    {
                        // After a parse error the receive is re-armed once more. If even that
                        // fails, the connection is closed.
                        _socket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.None, new AsyncCallback(OnDataReceived), _buffer);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        Disconnect();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Sends a RLM message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        /// <exception cref="TransportException"/>
        private UInt16 SendRLMMsg(Byte[] message, RLMType type)
        {
            UInt16 transaction;
            lock (_data)
            {
                _transaction += 0x01;
                // The counter is a ushort. In the default unchecked context it wraps from 65535 to
                // 0, so the first transaction is 1 and numbers repeat after 65536 sends.
                transaction = _transaction;
            }
            // Total frame length is the 12-byte RLM header, the payload and one trailing 0xde
            // byte. Example: a RAM header with no payload gives 12 + 12 + 1 = 25, written
            // big-endian as 00 00 00 19. Message must not be null here.
            Int64 msgLen = _RLMHdrSize + message.Length + 1;
            Byte[] data = new Byte[msgLen];
            Int64 i = 0;
            data[i++] = 0xa1;
            data[i++] = 0xa2;
            data[i++] = 0x01;
            data[i++] = _RLMHdrSize;
            data[i++] = (Byte)((msgLen >> 0x18) & 0xff);
            data[i++] = (Byte)((msgLen >> 0x10) & 0xff);
            data[i++] = (Byte)((msgLen >> 0x8) & 0xff);
            data[i++] = (Byte)(msgLen & 0xff);
            data[i++] = (Byte)((transaction >> 0x8) & 0xff);
            data[i++] = (Byte)(transaction & 0xff);
            data[i++] = (Byte)type;
            data[i++] = 0x00;

            for (Int32 k = 0; k < message.Length; i++, k++)
            {
                data[i] = message[k];
            }

            data[i] = 0xde;
            if (_socket == null)
            {
                throw new TransportException("not connected");
            }
            // Sends from several threads are serialized on the socket so frames are never
            // interleaved on the stream.
            lock (_socket)
            {
                try
                {
                    _socket.Send(data);
                }
                catch (Exception e)
                {
                    // A failed send closes the connection before the exception reaches the caller.
                    Disconnect();
                    throw new TransportException(this.GetType().ToString() + "::SendRLMMsg(...): Failed sending RLM", e);
                }
            }
            return transaction;
        }

        /// <summary>
        /// Sends a RAM message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="causeOfTransmission"></param>
        /// <param name="radCount"></param>
        /// <param name="control1"></param>
        /// <param name="control2"></param>
        /// <param name="rlmType"></param>
        /// <returns></returns>
        /// <exception cref="TransportException"/>
        private UInt16 SendRAMMsg(Byte[] message, RAMCauseOfTransmission causeOfTransmission, Byte radCount, UInt32 control1, UInt32 control2, RLMType rlmType)
        {
            Int64 msgLen;
            if (message != null)
            {
                msgLen = _RAMHdrSize + message.Length;
            }
            else
            {
                msgLen = _RAMHdrSize;
            }
            Byte[] data = new Byte[msgLen];
            Int64 i = 0;
            data[i++] = _RAMHdrSize;
            data[i++] = 0x00;
            // The cause byte lands at RAM offset 2. After the 12-byte RLM header that is frame
            // offset 14, and control1 and control2 follow at frame offsets 16 and 20, matching the
            // offsets used when parsing.
            data[i++] = (Byte)causeOfTransmission;
            data[i++] = radCount;
            data[i++] = (Byte)((control1 >> 0x18) & 0xff);
            data[i++] = (Byte)((control1 >> 0x10) & 0xff);
            data[i++] = (Byte)((control1 >> 0x8) & 0xff);
            data[i++] = (Byte)(control1 & 0xff);
            data[i++] = (Byte)((control2 >> 0x18) & 0xff);
            data[i++] = (Byte)((control2 >> 0x10) & 0xff);
            data[i++] = (Byte)((control2 >> 0x8) & 0xff);
            data[i++] = (Byte)(control2 & 0xff);
            if (message != null)
            {
                for (Int32 k = 0; k < message.Length; i++, k++)
                {
                    data[i] = message[k];
                }
            }
            return SendRLMMsg(data, rlmType);
        }
        /// <summary>
        /// Compiles a RAD message. According to protocol all messages must be 32 bit aligned.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        /// <exception cref="TransportException"/>
        private UInt16 SendRADMsg(Byte[] message, RADFormat format)
        {
            // The buffer is padded up to a multiple of 4 with zero bytes, but the length field
            // holds the unpadded size. Example: a 10-byte message gives length 14 in a 16-byte
            // buffer.
            Int64 msgLen = _RADHdrSize + message.Length;
            // Check for 32 bit alignment
            if (message.Length % 4 != 0)
            {
                // Aligning the message to the next 32 bit limit..
                msgLen += (4 - (message.Length % 4));
            }
            Byte[] data = new Byte[msgLen];
            Int64 i = 0;
            // Length
            data[i++] = (Byte)((_RADHdrSize + message.Length >> 0x8) & 0xff);
            data[i++] = (Byte)((_RADHdrSize + message.Length) & 0xff);
            // Property
            if (format != RADFormat.FormatType_7)
            {
                data[i++] = 0x04;
            }
            else
            {
                data[i++] = 0x20;
            }
            // Type
            data[i++] = (Byte)format;
            for (Int32 k = 0; k < message.Length; i++, k++)
            {
                data[i] = message[k];
            }
            // FormatType_7 goes out as a DIPC RLM message and everything else as a Request. Both
            // carry CID in control1 and control2.
            if (format == RADFormat.FormatType_7)
            {
                return SendRAMMsg(data, RAMCauseOfTransmission.Cmd, 0x01, CID, CID, RLMType.DIPC);
            }
            return SendRAMMsg(data, RAMCauseOfTransmission.Cmd, 0x01, CID, CID, RLMType.Request);
        }
        /// <summary>
        /// Waits for the response from the IRC5 and returns the data from the response queue
        /// </summary>
        /// <param name="transaction">The transaction number</param>
        /// <param name="timeout">The transaction timeout value</param>
        /// <returns>The data received</returns>
        private RobData WaitForTransationAnswer(UInt16 transaction, Int32 timeout)
        {
            // The number of ticks when the method was entered
            Int32 tenterticks = Environment.TickCount;

            // The RobResponse we received the transaction answer on - null if no answer yet
            Internal.RobResponse robResponse = null;

            do
            {
                // Wait for event that a new frame is aready to be parsed - split wait into small steps for system to do other stuff
                _manualResetEventData.WaitOne(timeout >> 7, false);
                // Parse responses for transaction
                lock (_data)
                {
                    // We are parsing backwards to be able to remove from the list
                    for (Int32 i = _data.Count - 1; i >= 0; i--)
                    {
                        // Check for response transaction
                        if (_data[i].Transaction == transaction)
                        {
                            // Get handle to the response
                            robResponse = _data[i];
                            // Remove the response from the list
                            _data.RemoveAt(i);
                            // No need to continue the for loop
                            break;
                        }
                        // Check if old and remove. How many ticks since server entered wait state -> if this rises above timeout it should not have been there at all...
                        if (Environment.TickCount - _data[i].Ticks > _TimeoutQueueKeep)
                        {
                            // Responses nobody claims within 8000 ms are dropped, including
                            // answers that arrive after their caller gave up.
                            _data.RemoveAt(i);
                        }
                    }
                    // Reset _manualResetEventData if data queue is empty
                    if (_data.Count < 0x01)
                    {
                        _manualResetEventData.Reset();
                    }
                }
                // Have we spent to much time waiting for a response - if so return
                Int32 tnow = Environment.TickCount - tenterticks;
                if ((tnow > timeout) || robResponse != null)
                    break;
                // OK - wait a small while
                System.Threading.Thread.Sleep(25);
            }
            while (m_DoJob);
            // Was any of the received frames valid for this transaction
            if (robResponse == null)
            {
                return null;
            }
            return robResponse.Data;
        }

        /// <summary>
        /// Processing events received from the controller.
        /// </summary>
        private void threadEventProcessing()
        {
            Log.Msg(Log.Severity.Information, GetType().ToString() + "::threadEventProcessing(): Started event processing thread");
            while (m_DoJob)
            {
                // The 200 ms wait lets the loop notice a cleared m_DoJob.
                if (_autoResetEventEvent.WaitOne(200, false))
                {
                    Int32 queueLength;
                    lock (_queueEvent)
                    {
                        queueLength = _queueEvent.Count;
                    }
                    while (queueLength > 0)
                    {
                        try
                        {
                            // Retrieve the first event received and process...
                            RobData rd;
                            lock (_queueEvent)
                            {
                                try
                                {
                                    rd = _queueEvent.Dequeue();
                                }
                                // Not likely to occur as queueLength>0 assures dequeue is safe when _queueEvent is locked.
                                catch (Exception ex)
                                {
                                    Log.Exception(ex);
                                    rd = null;
                                }
                            }
                            if (rd != null && rd.Data.Length > 4)
                            {
                                // The first four bytes are the subscription GUID, big-endian, so
                                // events of 4 bytes or less are skipped.
                                UInt32 eventGUID = ((UInt32)rd.Data[0] << 24) + ((UInt32)rd.Data[1] << 16) + ((UInt32)rd.Data[2] << 8) + rd.Data[3];
                                List<RobEventSubscription> containingSubscriptionHandlerCopy = null;
                                lock (_robEventSubscriptions)
                                {
                                    // We are allowed to have many subscriptions with the same GUID - therefore we need to copy the list and iterate it

                                    containingSubscriptionHandlerCopy = new List<RobEventSubscription>();

                                    foreach (RobEventSubscription re in _robEventSubscriptions)
                                    {
                                        // Each subscription is locked while its GUID is read,
                                        // because Subscribe holds the same lock while
                                        // SubscribeInternal sets it.
                                        lock (re)
                                        {
                                            if (re.GUID == eventGUID)
                                            {
                                                containingSubscriptionHandlerCopy.Add(re);
                                            }
                                        }
                                    }
                                }

                                foreach (RobEventSubscription re in containingSubscriptionHandlerCopy)
                                {
                                    try
                                    {
                                        if (re.Filter)
                                        {
                                            // The first 12 characters of the string form are
                                            // skipped. A shorter string throws here and the
                                            // exception is logged for this subscription only.
                                            ProcessEventData processEventData = new ProcessEventData(re, new RobotEventData(rd.ToString().Substring(12)));
                                            // Delete the old job of this subscription if exists else queue a work item
                                            if (!_threadPoolEventProcessing.RemoveJobWith(JobObsoleteHandler, processEventData))
                                            {
                                                // Filtered events go to the thread pool, with
                                                // JobObsoleteHandler deciding which pending job
                                                // counts as the same. A job is queued only when
                                                // RemoveJobWith reports false.
                                                _threadPoolEventProcessing.QueueWorkItem(ProcessEvent, processEventData);
                                            }

                                        }
                                        else
                                        {
                                            // Unfiltered events go to the single worker thread,
                                            // whose queue holds at most 25 jobs.
                                            _workerThreadEventProcessing.AddJob(new JobProcessUnfilteredEvent(new ProcessEventData(re, new RobotEventData(rd.ToString().Substring(12)))));
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Exception(e);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                        }

                        // Get new queue length
                        lock (_queueEvent)
                        {
                            queueLength = _queueEvent.Count;
                        }
                    }
                }
            }
        }

        // This handler used for finding unique event subscriptions in the queue
        private bool JobObsoleteHandler(Object oldArgument, Object newArgument)
        {
            // Use subscription Url and Handler to find obsolete events.
            ProcessEventData oldEventData = oldArgument as ProcessEventData;
            ProcessEventData newEventData = newArgument as ProcessEventData;
           
            // Jobs match on equal handlers and the same non-empty Url, ignoring case. Property and
            // Argument are not compared.
            if( oldEventData != null &&
                oldEventData.Subsription != null &&
                oldEventData.Subsription.Handler != null &&
                newEventData != null &&
                newEventData.Subsription != null &&
                newEventData.Subsription.Handler != null &&
                oldEventData.Subsription.Handler.Equals(newEventData.Subsription.Handler) &&
                !string.IsNullOrEmpty(newEventData.Subsription.Url) &&
                !string.IsNullOrEmpty(oldEventData.Subsription.Url) &&
                newEventData.Subsription.Url.Equals(oldEventData.Subsription.Url, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
        private void ProcessEvent(Object state)
        {
            // Handler exceptions are logged so they do not end the pool thread.
            try
            {
                ProcessEventData processEventData = state as ProcessEventData;
                if (processEventData != null && processEventData.Subsription.Handler != null)
                    processEventData.Subsription.Handler(processEventData.RobEventData);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        private bool SubscribeInternal(RobEventSubscription eventSubscription)
        {
            if (eventSubscription == null)
                return false;

            // Fields are NUL-separated: SUBSCRIBE, Url, Property, Argument, an empty field, "0",
            // PollTime, then a closing empty field.
            StringBuilder str = new StringBuilder();
            str.Append("SUBSCRIBE\x0000");
            str.Append(eventSubscription.Url);
            str.Append("\x0000");
            str.Append(eventSubscription.Property);
            str.Append("\x0000");
            str.Append(eventSubscription.Argument);
            str.Append("\x0000\x0000");
            str.Append("0");
            str.Append("\x0000");
            str.Append(eventSubscription.PollTime);
            str.Append("\x0000");
            str.Append("\x0000");

            ushort transaction = SendRADMsg(Encoding.GetEncoding(1252).GetBytes(str.ToString()), RADFormat.FormatType_3);
            RobData robData = WaitForTransationAnswer(transaction, _TimeoutRobResponse);
            // The transaction is stored even when the request fails.
            eventSubscription.Transaction = transaction;
            if (robData == null)
            {
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::SubscribeInternal(eventSubscription='" + eventSubscription.ToString() + "'): Response == null");
                return false;
            }
            // A reply must be exactly three space-separated tokens. On "TRUE" in any case, the
            // third token, trailing NULs trimmed, becomes the GUID used to route events.
            string [] results = robData.ToString().Trim(new char[] { ' ' }).Split(new char[] { ' ' });
            if (results.Length != 3)
            {
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::SubscribeInternal(eventSubscription='" + eventSubscription.ToString() + "'): Response too short; Response='" + robData.ToString() + "'");
                return false;
            }
            if( results[0].Equals("TRUE", StringComparison.OrdinalIgnoreCase))
            {
                eventSubscription.GUID = UInt32.Parse(results[2].TrimEnd('\x0000'));
                return true;
            }
            // A non-numeric second token throws here. The error code itself goes unused, and only
            // the HRESULT is logged.
            Int32 ErrorCode = Int32.Parse(results[1]);
            Log.Msg(Log.Severity.Warning, GetType().ToString() + "::SubscribeInternal(eventSubscription='" + eventSubscription.ToString() + "'):\r\nResponse='" + robData.ToString() + "' response.HRESULT='0x" + robData.HRESULT.ToString("x") + "'");
            return false;
        }
        internal void AddRef()
        {
            _refCount++;
            return;
        }

        internal void Release()
        {
            if (_refCount > 0)
                _refCount--;
            if (_refCount == 0)
            {
                // When the count reaches zero, the event thread and all pending waits stop. A
                // Release at count zero also does this.
                m_DoJob = false;
                _threadEventProcessing = null;
            }
            return;
        }

        uint ITransport.Get(string url, string property, string arguments, out string result)
        {
            try
            {
                return Get(url, property, arguments, out result);
            }
            catch
            {
                throw;
            }
        }

        private uint Get(string url, string property, string arguments, out string result)
        {
            StringBuilder str = new StringBuilder();
            result = string.Empty;
            str.Append("GET\x0000");
            str.Append(url);
            str.Append('\x0000');
            str.Append(property);
            str.Append('\x0000');
            str.Append(arguments);
            str.Append('\x0000');
            str.Append('\x0000');
            RobData robData = null;
            ushort transaction;
            int retries = _CommandRetries;
            // The request is sent once. Retries only wait again on the same transaction, for up to
            // 6 × 8000 ms = 48 s in all.
            transaction = SendRADMsg(Encoding.GetEncoding(1252).GetBytes(str.ToString()), RADFormat.FormatType_2);
            do
            {
                try
                {
                    robData = WaitForTransationAnswer(transaction, _TimeoutRobResponse);
                    if (robData != null)
                        break;
                    retries--;
                }
                catch (Exception)
                {
                    // An exception while waiting counts as a used retry, not a failure.
                    retries--;
                }
            }
            while (robData == null && retries > 0);
            if (robData == null)
            {
                throw new CommunicationTimedOutException(GetType().ToString() + "::Get(url='" + url + "', property='" + property + "', arguments='" + arguments + "', out result): Communication timed out on transaction " + transaction);
            }
            result = robData.ToString();
            return robData.HRESULT;
        }

        uint ITransport.QSend(byte[] data, out string result)
        {
            result = string.Empty;
            RobData robData = null;
            ushort transaction;
            int retries = _CommandRetries;
            // Raw bytes are sent as FormatType_7, so they go out as a DIPC message.
            transaction = SendRADMsg(data, RADFormat.FormatType_7);
            do
            {
                try
                {
                    robData = WaitForTransationAnswer(transaction, _TimeoutRobResponse);
                    retries--;
                }
                catch (Exception)
                {
                    retries--;
                }
            }
            while (retries > 0 && robData == null);
            if (robData == null)
            {
                throw new CommunicationTimedOutException(GetType().ToString() + "::QSend(data), out result): Communication timed out");
            }
            result = robData.ToString();
            return robData.HRESULT;
        }

        uint ITransport.QSend(string url, string property, string arguments, out string result)
        {
            result = string.Empty;
            StringBuilder str = new StringBuilder();
            str.Append("QSEND\x0000");
            str.Append(url);
            str.Append('\x0000');
            str.Append(property);
            str.Append('\x0000');
            str.Append(arguments);
            str.Append('\x0000');
            str.Append('\x0000');
            RobData robData = null;
            ushort transaction;
            int retries = _CommandRetries;
            transaction = SendRADMsg(Encoding.GetEncoding(1252).GetBytes(str.ToString()), RADFormat.FormatType_7);
            do
            {
                try
                {
                    robData = WaitForTransationAnswer(transaction, _TimeoutRobResponse);
                    retries--;
                }
                catch (Exception)
                {
                    retries--;
                }
            }
            while (retries > 0 && robData == null);
            if (robData == null)
            {
                throw new CommunicationTimedOutException(GetType().ToString() + "::QSend(url='" + url + "', property='" + property + "', arguments='" + arguments + "', out result): Communication timed out");
            }
            result = robData.ToString();
            return robData.HRESULT;
        }
        uint ITransport.Set(string url, string property, string arguments, out string result)
        {
            return ((ITransport)this).Set(url, property, arguments, out result, _TimeoutRobResponse);
        }

        uint ITransport.Set(string url, string property, string arguments, out string result, int timeout)
        {
            result = string.Empty;
            StringBuilder str = new StringBuilder();
            str.Append("SET\x0000");
            str.Append(url);
            str.Append('\x0000');
            str.Append(property);
            str.Append('\x0000');
            str.Append(arguments);
            str.Append('\x0000');
            str.Append('\x0000');
            RobData robData = null;
            ushort transaction;
            int retries = _CommandRetries;
            transaction = SendRADMsg(Encoding.GetEncoding(1252).GetBytes(str.ToString()), RADFormat.FormatType_2);
            do
            {
                try
                {
                    // Each of the 6 waits uses the caller's timeout, so the total wait can reach 6
                    // × timeout.
                    robData = WaitForTransationAnswer(transaction, timeout);
                    retries--;
                }
                catch (Exception)
                {
                    retries--;
                }
            }
            while (retries > 0 && robData == null);
            if (robData == null)
            {
                throw new CommunicationTimedOutException(GetType().ToString() + "::Set(url='" + url + "', property='" + property + "', arguments='" + arguments + "', out result): Communication timed out");
            }
            result = robData.ToString();
            return robData.HRESULT;
        }

        bool ITransport.Subscribe(RobEventSubscription eventSubscription)
        {
            lock (_robEventSubscriptions)
            {
                // A subscription already in the list is refused without sending anything.
                if (_robEventSubscriptions.Contains(eventSubscription))
                    return false;
                _robEventSubscriptions.Add(eventSubscription);
            }
            bool response;
            lock (eventSubscription)
            {
                response = SubscribeInternal(eventSubscription);
            }
            // A subscription the controller refused is taken out of the list again, so it is not
            // resubscribed on reconnect.
            if (!response)
            {
                lock (_robEventSubscriptions)
                {
                    _robEventSubscriptions.Remove(eventSubscription);
                }
                return false;
            }
            return true;
        }

        void ITransport.Unsubscribe(RobEventSubscription eventSubscription)
        {
            if (eventSubscription==null)
            {
                return;
            }
            StringBuilder str = new StringBuilder();
            str.Append("UNSUBSCRIBE\x0000");
            str.Append(eventSubscription.Url);
            str.Append("\x0000");
            str.Append("\x0000");
            str.Append(eventSubscription.GUID);
            str.Append("\x0000");
            str.Append("\x0000");
            ushort transaction = SendRADMsg(Encoding.GetEncoding(1252).GetBytes(str.ToString()), RADFormat.FormatType_3);
            RobData robData = WaitForTransationAnswer(transaction, _TimeoutRobResponse);
            // The subscription is removed locally only when the controller answered. Otherwise it
            // stays listed and is subscribed again on the next connect.
            if (robData != null)
            {
                lock( _robEventSubscriptions)
                {
                    try
                    {
                        if (!_robEventSubscriptions.Contains(eventSubscription))
                            return;
                        eventSubscription.Clear();
                        _robEventSubscriptions.Remove(eventSubscription);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
            }
        }

        IO.FileServices.FileServices ITransport.FileServices
        {
            get { return _fileServices; }
        }

        string ITransport.GUID
        {
            get { return GUID; }
        }

        string ITransport.Url
        {
            get { return Url; }
        }

        uint ITransport.CID
        {
            get
            {
                return CID;
            }

            set
            {
               CID = value;
            }
        }

        bool ITransport.Connect()
        {
            try
            {
                return Connect();
            }
            catch
            {
                throw;
            }
            
        }

        #region --- Private members --------------------------------------------
        /// <summary>
        /// _ayaThread numbers the AYA checkers so that older ones stop.
        /// </summary>
        private int _ayaMiss, _ayaThread;
        private int m_Port;
        private byte[] _buffer;
        private Socket _socket;
        private bool _connected, IsAyaCanceled;
        private WeakReference m_Handler;
        /// <summary>
        /// Cleared by Release when the reference count reaches zero. It stops the event thread and
        /// response waits.
        /// </summary>
        private bool m_DoJob = true;
        // For communication the external application
        private ManualResetEvent _manualResetEventData;
        private List<Internal.RobResponse> _data;
        private AutoResetEvent _autoResetEventCommunicationRestarted;
        // This thread handles events...
        private System.Threading.Thread _threadEventProcessing;
        private AutoResetEvent _autoResetEventEvent;
        private Queue<RobData> _queueEvent;
        #endregion

        private uint _refCount;
    }
}
