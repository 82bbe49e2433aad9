using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using DRAVEVIO.Robotics.Paint.Controller.IRC5;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC;
using Xunit;

namespace Transport.RC.Tests
{
    /// <summary>
    /// The tests that use the controller's fixed ports run one at a time.
    /// </summary>
    [CollectionDefinition("Controller ports")]
    public class ControllerPorts
    {
    }

    [Collection("Controller ports")]
    public class ScannerTests
    {
        public ScannerTests()
        {
            // xUnit builds a new instance for each test, so every test sets NETSCAN_ADDRESS to
            // loopback before it creates a scanner.
            Environment.SetEnvironmentVariable("NETSCAN_ADDRESS", "127.0.0.1");
        }

        internal static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            // Checks every 50 ms until the condition holds or the time is used up, so 2000 allows
            // at most 40 sleeps. The last call returns the result even if the condition turned
            // true during the final sleep.
            for (int waited = 0; !condition() && waited < milliseconds; waited += 50)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        private static void SendToScanner(string text)
        {
            using (UdpClient udp = new UdpClient())
            {
                byte[] data = Encoding.ASCII.GetBytes(text);
                // Sends the text as one ASCII datagram to loopback port 5513, the port where these
                // tests expect the scanner to take in replies.
                udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 5513));
            }
        }

        [Fact]
        public void ScannerFindsTheControllerAndDropsItWhenItStops()
        {
            List<ControllerInfo> found = new List<ControllerInfo>();
            List<ControllerInfo> dropped = new List<ControllerInfo>();
            Scanner scanner = new Scanner();
            scanner.NewController += info => found.Add(info);
            scanner.DroppedController += info => dropped.Add(info);
            // A reply without a SystemID is no controller
            SendToScanner("Netscan;1a;1;1;Name;17;0;");

            ControllerStandIn.ControllerStandIn standIn = new ControllerStandIn.ControllerStandIn(1);
            Assert.True(WaitFor(() => found.Count > 0, 5000));
            Assert.Equal(standIn.Guid, found[0].GUID);
            Assert.Equal("127.0.0.1", found[0].Host);
            // Matching Controllers against found shows that the earlier reply with no GUID was
            // never listed.
            Assert.Equal(found, scanner.Controllers);

            standIn.Dispose();
            Assert.True(WaitFor(() => dropped.Count > 0, 2000));
            // The dropped controller must be the same one that was found.
            Assert.Equal(found, dropped);
            Assert.Empty(scanner.Controllers);
            ((IDisposable)scanner).Dispose();
        }

        [Fact]
        public void ScannerDropsAControllerThatFellSilent()
        {
            using (ControllerStandIn.ControllerStandIn standIn = new ControllerStandIn.ControllerStandIn(1))
            {
                List<ControllerInfo> dropped = new List<ControllerInfo>();
                Scanner scanner = new Scanner();
                scanner.DroppedController += info => dropped.Add(info);
                Assert.True(WaitFor(() => scanner.Controllers.Count == 1, 5000));

                standIn.Hung = true;
                Thread.Sleep(8500);
                // The scanner looks for silent controllers when any Netscan message comes in
                SendToScanner("Netscan;0d;2;");
                Assert.True(WaitFor(() => dropped.Count == 1, 2000));
                Assert.Empty(scanner.Controllers);
                ((IDisposable)scanner).Dispose();
            }
        }

        [Fact]
        public void ControllersCanBeReadWhileRepliesArrive()
        {
            Scanner scanner = new Scanner();
            Thread controllers = new Thread(() =>
            {
                // Each reply carries a fresh GUID, so each adds a controller while the main loop
                // enumerates Controllers. The test passes as long as no enumeration throws.
                for (int i = 0; i < 500; i++)
                {
                    SendToScanner("Netscan;41;1;4;" + Guid.NewGuid() + ";1;N;3;S;17;0;");
                }
            });
            controllers.Start();
            while (controllers.IsAlive)
            {
                foreach (ControllerInfo info in scanner.Controllers)
                {
                }
            }
            ((IDisposable)scanner).Dispose();
        }

        [Fact]
        public void ControllersScanReturnsTheController()
        {
            using (ControllerStandIn.ControllerStandIn standIn = new ControllerStandIn.ControllerStandIn(1))
            {
                IList<ControllerInfo> controllers = new Controllers().Scan(1000);
                Assert.Equal(standIn.Guid, Assert.Single(controllers).GUID);
            }
        }
    }
}
