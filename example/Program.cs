// Shows how the library's jobs are used: finds a controller, connects, reads and writes a value,
// subscribes to it and queues a message.
using System;
using System.Threading;

using DRAVEVIO.Robotics.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Internal;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// How long, in ms, Main sleeps while the scanner collects replies before it reads the
        /// list; the failure message reports the same figure.
        /// </summary>
        private const int ScanTime = 3000;

        /// <summary>
        /// Returns 1 when fewer than four arguments are given or no real controller answers the
        /// scan, and 0 otherwise; values after the fourth argument are optional.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: Example.exe <url> <property> <message> <value> [<value> ...]");
                return 1;
            }
            string url = args[0], property = args[1], message = args[2];

            ControllerInfo first = null;
            using (Scanner scanner = new Scanner())
            {
                Thread.Sleep(ScanTime);
                // The scanner is disposed at the end of the using block, so the chosen
                // ControllerInfo is kept in first and used after it.
                foreach (ControllerInfo info in scanner.Controllers)
                {
                    Console.WriteLine("Found {0} {1} ({2})", info.Host, info.GUID, info.Virtual ? "virtual" : "real");
                    // Virtual controllers are printed but never chosen; ControllerInfo sets
                    // Virtual when the CtrlType parameter of the reply is "1".
                    if (first == null && !info.Virtual)
                    {
                        first = info;
                    }
                }
            }
            if (first == null)
            {
                Console.WriteLine("No controller answered within {0} ms.", ScanTime);
                return 1;
            }

            ITransport rcp = new Controllers().GetController(first).RCP;
            // Only a weak reference to the handler is kept: it stays in this variable
            Handler<ITransport, bool> connectionChanged = (transport, connected) => Console.WriteLine("Connected: {0}", connected);
            rcp.AddConnectionChanged(connectionChanged);
            rcp.Connect();
            Console.WriteLine("GUID: {0}", rcp.GUID);

            string result;
            // The HRESULT of this first write is ignored; only the read back afterwards is
            // printed, as eight hex digits, so a status of 0 shows as 0x00000000.
            rcp.Set(url, property, args[3], out result);
            uint hresult = rcp.Get(url, property, "", out result);
            Console.WriteLine("Get {0} {1}: {2} (HRESULT 0x{3:x8})", url, property, result, hresult);

            // Filter and PollTime keep their defaults, false and 0, so every event is delivered in
            // order rather than only the newest.
            RobEventSubscription subscription = new RobEventSubscription { Url = url, Property = property };
            subscription.Handler = data => Console.WriteLine("Event: {0}", data.Value);
            rcp.Subscribe(subscription);
            // The extra values are written only after subscribing, so the handler can report them
            // as events.
            for (int i = 4; i < args.Length; i++)
            {
                rcp.Set(url, property, args[i], out result);
            }
            // Gives events for these writes time to arrive before QSend and Unsubscribe.
            Thread.Sleep(500);

            hresult = rcp.QSend(url, property, message, out result);
            Console.WriteLine("QSend {0}: {1} (HRESULT 0x{2:x8})", message, result, hresult);
            rcp.Unsubscribe(subscription);
            // Without this, the delegate could be collected after its last use in
            // AddConnectionChanged, and connection changes would no longer be reported.
            GC.KeepAlive(connectionChanged);
            return 0;
        }
    }
}
