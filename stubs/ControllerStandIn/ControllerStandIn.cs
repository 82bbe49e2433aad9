// A stand-in for the robot controller device, which these machines lack. It answers Netscan and the
// command protocol on a loopback address only (127.0.0.1 unless given), from a table of values that
// it keeps in memory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ControllerStandIn
{
    /// <summary>
    /// Stand-in for the robot controller device
    /// </summary>
    public class ControllerStandIn : IDisposable
    {
        private const int NetscanPort = 5512, NetscanReplyPort = 5513, CommandPort = 5515, AyaPeriod = 3000;
        private const byte ServiceResponse = 2, ServiceSend = 3, ServiceAya = 4, ServiceControl = 6, ServiceDipc = 7;
        private const byte CauseSpontEvent = 2, CauseResponse = 5, CauseAya = 7;
        private const uint MaxConnectionLimitReached = 0xC0048411, Failed = 0x80004005;
        private static readonly Encoding Text = Encoding.GetEncoding(1252);

        private class Client
        {
            public Socket Socket;
            public bool Accepted;
            public Dictionary<uint, string> Subscriptions = new Dictionary<uint, string>();
        }

        private readonly int _maxClients;
        private readonly Socket _netscan;
        private readonly TcpListener _listener;
        private readonly List<Client> _clients = new List<Client>();
        private readonly List<EndPoint> _answered = new List<EndPoint>();
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly Timer _aya;
        private uint _lastSubscription;
        private uint _sequence;

        /// <summary>
        /// Starts answering on a loopback address.
        /// </summary>
        /// <param name="maxClients">How many clients it serves at once</param>
        /// <param name="address">The loopback address it answers on</param>
        public ControllerStandIn(int maxClients, string address = "127.0.0.1")
        {
            _maxClients = maxClients;
            Guid = System.Guid.NewGuid().ToString();
            _netscan = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _netscan.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            _netscan.Bind(new IPEndPoint(IPAddress.Parse(address), NetscanPort));
            _listener = new TcpListener(IPAddress.Parse(address), CommandPort);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            _listener.Start();
            Start(Netscan);
            Start(Accept);
            _aya = new Timer(SendAya, null, AyaPeriod, AyaPeriod);
        }

        /// <summary>
        /// The system GUID, made at start
        /// </summary>
        public string Guid { get; private set; }

        /// <summary>
        /// While true nothing is answered, but the connections stay open, as with a hung controller.
        /// </summary>
        public bool Hung { get; set; }

        /// <summary>
        /// Receives a line for each answer
        /// </summary>
        public Action<string> Output { get; set; }

        /// <summary>
        /// Says TerminatePowerDown to each address it answered, then closes every connection.
        /// </summary>
        public void Dispose()
        {
            _aya.Dispose();
            lock (_answered)
            {
                foreach (EndPoint address in _answered)
                {
                    _netscan.SendTo(Text.GetBytes(NetscanMessage("4;")), address);
                }
            }
            _netscan.Close();
            _listener.Stop();
            lock (_clients)
            {
                foreach (Client client in _clients)
                {
                    client.Socket.Shutdown(SocketShutdown.Both);
                    client.Socket.Close();
                }
            }
        }

        private static void Start(ThreadStart job)
        {
            Thread thread = new Thread(job);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Print(string format, params object[] args)
        {
            Action<string> output = Output;
            if (output != null)
            {
                output(String.Format(format, args));
            }
        }

        /// <summary>
        /// "Netscan;" + the whole length in hex + ";" + body
        /// </summary>
        private static string NetscanMessage(string body)
        {
            string message = body;
            int length = 0;
            while (message.Length != length)
            {
                length = message.Length;
                message = "Netscan;" + length.ToString("x2") + ";" + body;
            }
            return message;
        }

        private void Netscan()
        {
            byte[] buffer = new byte[1500];
            try
            {
                while (true)
                {
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    int count = _netscan.ReceiveFrom(buffer, ref sender);
                    string[] parts = Text.GetString(buffer, 0, count).Split(';');
                    // Only WhoIsThere (5) is answered
                    if (Hung || parts.Length < 3 || parts[0] != "Netscan" || parts[2] != "5")
                    {
                        continue;
                    }
                    EndPoint address = new IPEndPoint(((IPEndPoint)sender).Address, NetscanReplyPort);
                    lock (_answered)
                    {
                        if (!_answered.Contains(address))
                        {
                            _answered.Add(address);
                        }
                    }
                    // HereIam with SystemID, controller name, system name and CtrlType 0, a real controller
                    string reply = NetscanMessage("1;4;" + Guid + ";1;" + Environment.MachineName + ";3;StandIn;17;0;");
                    _netscan.SendTo(Text.GetBytes(reply), address);
                    Print("Netscan {0}: {1}", address, reply);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Client client = new Client { Socket = _listener.AcceptSocket() };
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    Start(() => Serve(client));
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static bool Read(Socket socket, byte[] buffer, int start)
        {
            while (start < buffer.Length)
            {
                int count = socket.Receive(buffer, start, buffer.Length - start, SocketFlags.None);
                if (count <= 0)
                {
                    return false;
                }
                start += count;
            }
            return true;
        }

        private static uint ReadUInt(byte[] data, int offset)
        {
            return (uint)data[offset] << 24 | (uint)data[offset + 1] << 16 | (uint)data[offset + 2] << 8 | data[offset + 3];
        }

        private static void WriteUInt(byte[] data, int offset, uint value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }

        private void Serve(Client client)
        {
            byte[] header = new byte[8];
            try
            {
                while (Read(client.Socket, header, 0))
                {
                    byte[] message = new byte[ReadUInt(header, 4)];
                    Array.Copy(header, message, header.Length);
                    if (!Read(client.Socket, message, header.Length))
                    {
                        break;
                    }
                    if (!Hung)
                    {
                        Answer(client, message);
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (_clients)
            {
                _clients.Remove(client);
            }
            client.Socket.Close();
        }

        /// <summary>
        /// Sends one message: RLM header, RAM header and at most one RAD holding payload.
        /// </summary>
        private static void Send(Client client, byte service, byte cause, ushort transaction, uint control1, uint control2, byte[] payload)
        {
            int radLength = payload == null ? 0 : 4 + payload.Length;
            byte[] message = new byte[24 + ((radLength + 3) & ~3) + 1];
            message[0] = 0xa1;
            message[1] = 0xa2;
            message[2] = 0x01;
            message[3] = 12;
            WriteUInt(message, 4, (uint)message.Length);
            message[8] = (byte)(transaction >> 8);
            message[9] = (byte)transaction;
            message[10] = service;
            message[12] = 12;
            message[14] = cause;
            WriteUInt(message, 16, control1);
            WriteUInt(message, 20, control2);
            if (payload != null)
            {
                message[15] = 1;
                message[24] = (byte)(radLength >> 8);
                message[25] = (byte)radLength;
                message[26] = 0x04;
                message[27] = 0x03;
                Array.Copy(payload, 0, message, 28, payload.Length);
            }
            message[message.Length - 1] = 0xde;
            lock (client)
            {
                client.Socket.Send(message);
            }
        }

        private void Answer(Client client, byte[] message)
        {
            ushort transaction = (ushort)(message[8] << 8 | message[9]);
            byte service = message[10];
            uint control1 = ReadUInt(message, 16);
            if (service == ServiceControl)
            {
                lock (_clients)
                {
                    client.Accepted = _clients.FindAll(c => c.Accepted).Count < _maxClients;
                }
                Print("Connection {0}: {1}", client.Socket.RemoteEndPoint, client.Accepted ? Guid : "refused");
                Send(client, ServiceResponse, CauseResponse, transaction, control1, client.Accepted ? 0 : MaxConnectionLimitReached, client.Accepted ? Text.GetBytes(Guid + "\0") : null);
                return;
            }

            int radLength = message[24] << 8 | message[25];
            string text = Text.GetString(message, 28, radLength - 4);
            string[] parts = text.Split('\0');
            uint status = 0;
            string answer;
            string key = parts.Length > 2 ? parts[1] + "\0" + parts[2] : String.Empty;
            if (service == ServiceDipc)
            {
                answer = parts[0] == "QSEND" ? parts[3] : text.TrimEnd('\0');
            }
            else if (parts[0] == "GET")
            {
                lock (_values)
                {
                    if (!_values.TryGetValue(key, out answer))
                    {
                        status = Failed;
                        answer = String.Empty;
                    }
                }
            }
            else if (parts[0] == "SET")
            {
                answer = parts[3];
                string old;
                bool changed;
                lock (_values)
                {
                    changed = !_values.TryGetValue(key, out old) || old != answer;
                    _values[key] = answer;
                }
                if (changed)
                {
                    Notify(key, answer);
                }
            }
            else if (parts[0] == "SUBSCRIBE")
            {
                uint subscription;
                lock (client)
                {
                    subscription = ++_lastSubscription;
                    client.Subscriptions[subscription] = key;
                }
                answer = "TRUE 0 " + subscription;
            }
            else if (parts[0] == "UNSUBSCRIBE")
            {
                uint subscription;
                lock (client)
                {
                    answer = UInt32.TryParse(parts[3], out subscription) && client.Subscriptions.Remove(subscription) ? "TRUE" : "FALSE";
                }
            }
            else
            {
                status = Failed;
                answer = String.Empty;
            }
            Print("{0} {1}: 0x{2:x8} {3}", parts[0], key.Replace('\0', ' '), status, answer);
            byte[] bytes = Text.GetBytes(answer + "\0");
            byte[] payload = new byte[4 + bytes.Length];
            WriteUInt(payload, 0, status);
            Array.Copy(bytes, 0, payload, 4, bytes.Length);
            Send(client, ServiceResponse, CauseResponse, transaction, control1, 0, payload);
        }

        /// <summary>
        /// Sends an event to each subscription of the value: status, subscription, sequence number, tick count, value.
        /// </summary>
        private void Notify(string key, string value)
        {
            lock (_clients)
            {
                foreach (Client client in _clients)
                {
                    lock (client)
                    {
                        foreach (KeyValuePair<uint, string> subscription in client.Subscriptions)
                        {
                            if (subscription.Value == key)
                            {
                                byte[] text = Text.GetBytes(value + "\0");
                                byte[] data = new byte[16 + text.Length];
                                WriteUInt(data, 4, subscription.Key);
                                WriteUInt(data, 8, ++_sequence);
                                WriteUInt(data, 12, (uint)Environment.TickCount);
                                Array.Copy(text, 0, data, 16, text.Length);
                                Send(client, ServiceSend, CauseSpontEvent, 0, 0, 0, data);
                            }
                        }
                    }
                }
            }
        }

        private void SendAya(object state)
        {
            lock (_clients)
            {
                foreach (Client client in _clients)
                {
                    if (client.Accepted && !Hung)
                    {
                        try
                        {
                            Send(client, ServiceAya, CauseAya, 0, 0, 0, null);
                        }
                        catch (SocketException)
                        {
                        }
                    }
                }
            }
        }
    }
}
