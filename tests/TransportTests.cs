using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

using DRAVEVIO.Robotics.Paint;
using DRAVEVIO.Robotics.Paint.Controller.IRC5;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Internal;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC;
using Xunit;

namespace Transport.RC.Tests
{
    [Collection("Controller ports")]
    public class TransportTests : IDisposable
    {
        private const string Url = "/RAPID/T_ROB1/user/reg1", Property = "Value";

        private ControllerStandIn.ControllerStandIn _standIn = new ControllerStandIn.ControllerStandIn(1);
        private readonly List<bool> _states = new List<bool>();
        private readonly Handler<ITransport, bool> _connectionChanged;
        /// <summary>
        /// GetController returns the same controller for a host each time, so this is the transport
        /// every test uses.
        /// </summary>
        private readonly ITransport _rcp = Controllers.GetController("127.0.0.1").RCP;

        /// <summary>
        /// Lets a test ask GetController for a controller of a given subclass.
        /// </summary>
        private class MockController : Controller
        {
            internal MockController(DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC.Transport transport) : base(transport)
            {
            }
        }

        public TransportTests()
        {
            // The transport keeps only a weak reference to the handler: the test holds it
            _connectionChanged = (transport, connected) => { lock (_states) { _states.Add(connected); } };
            _rcp.AddConnectionChanged(_connectionChanged);
        }

        public void Dispose()
        {
            _standIn.Dispose();
            // Waiting for the disconnect keeps the next test from starting on a transport that is
            // still connected.
            ScannerTests.WaitFor(() => !_rcp.Connected, 2000);
        }

        private List<string> Subscribe(RobEventSubscription subscription)
        {
            List<string> values = new List<string>();
            subscription.Url = Url;
            subscription.Property = Property;
            subscription.Handler = data => { lock (values) { values.Add(data.Value); } };
            // Subscribe must return true, and the handler locks the list because events arrive on
            // other threads.
            Assert.True(_rcp.Subscribe(subscription));
            return values;
        }

        private void Set(string value)
        {
            string result;
            Assert.Equal(0u, _rcp.Set(Url, Property, value, out result));
        }

        [Fact]
        public void GetControllerGivesOneSharedControllerForAHost()
        {
            Controllers controllers = new Controllers();
            Controller controller = Controllers.GetController("127.0.0.1");
            Assert.Same(controller, controllers.GetController(new ControllerInfo("127.0.0.1", "Netscan;26;1;4;1-2;17;0;")));
            Assert.Null(controllers.GetController(new ControllerInfo("127.0.0.1", "Netscan;26;1;4;1-2;17;1;")));

            Controller mock = Controllers.GetController("127.0.0.2", typeof(MockController));
            Assert.IsType<MockController>(mock);
            Assert.Equal("127.0.0.2", mock.RCP.Host);
            Assert.Same(mock, Controllers.GetController("127.0.0.2", typeof(MockController)));
            // After unregistering, the next lookup builds a new MockController instead of
            // returning the old one.
            controllers.UnregisterController(mock);
            Assert.NotSame(mock, Controllers.GetController("127.0.0.2", typeof(MockController)));
        }

        [Fact]
        public void ConnectGivesTheControllerGuid()
        {
            Assert.True(_rcp.Connect());
            Assert.True(_rcp.Connected);
            Assert.Equal(_standIn.Guid, _rcp.GUID);
            lock (_states)
            {
                Assert.Contains(true, _states);
            }
        }

        [Fact]
        public void ConnectPastTheLimitThrows()
        {
            _rcp.Connect();
            ITransport second = new DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC.Transport(IPAddress.Loopback);
            TransportException exception = Assert.Throws<TransportException>(() => second.Connect());
            // The exception carries this HResult and the host, and the failed transport stays
            // disconnected.
            Assert.Equal(unchecked((int)0xC0048411), exception.HResult);
            Assert.Equal("127.0.0.1", exception.Host);
            Assert.False(second.Connected);
        }

        [Fact]
        public void SetThenGetGivesTheValueBack()
        {
            _rcp.Connect();
            string result;
            // Getting a property that was never set returns 0x80004005, the general failure
            // HRESULT, with an empty result.
            Assert.Equal(0x80004005u, _rcp.Get(Url, "Never set", "", out result));
            Assert.Equal("", result);

            Set("42");
            Assert.Equal(0u, _rcp.Get(Url, Property, "", out result));
            Assert.Equal("42", result);
        }

        [Fact]
        public void SetToAControllerThatStoppedAnsweringTimesOut()
        {
            _rcp.Connect();
            _standIn.Hung = true;
            string result;
            Assert.Throws<CommunicationTimedOutException>(() => _rcp.Set(Url, Property, "1", out result, 100));
        }

        [Fact]
        public void QSendGetsTheAnswer()
        {
            _rcp.Connect();
            string result;
            Assert.Equal(0u, _rcp.QSend(Url, Property, "message", out result));
            Assert.Equal("message", result);
            // The byte overload sends raw ASCII bytes and gets the same text back.
            Assert.Equal(0u, _rcp.QSend(Encoding.ASCII.GetBytes("raw bytes"), out result));
            Assert.Equal("raw bytes", result);
        }

        [Fact]
        public void SubscriptionDeliversEventsUntilUnsubscribed()
        {
            _rcp.Connect();
            RobEventSubscription filtered = new RobEventSubscription { Filter = true };
            // The filtered subscription is only expected to see the newest value, 3, while the
            // unfiltered one must get all three values in order.
            List<string> newest = Subscribe(filtered);
            RobEventSubscription unfiltered = new RobEventSubscription();
            List<string> all = Subscribe(unfiltered);
            Set("1");
            Set("2");
            Set("3");
            Assert.True(ScannerTests.WaitFor(() => { lock (all) { return all.Count == 3; } }, 3000));
            Assert.Equal(new[] { "1", "2", "3" }, all);
            Assert.True(ScannerTests.WaitFor(() => { lock (newest) { return newest.Contains("3"); } }, 3000));

            _rcp.Unsubscribe(unfiltered);
            _rcp.Unsubscribe(filtered);
            // After both subscriptions are removed, setting 4 and waiting 300 ms must add nothing
            // to either list.
            Set("4");
            System.Threading.Thread.Sleep(300);
            Assert.Equal(3, all.Count);
            Assert.DoesNotContain("4", newest);
        }

        [Fact]
        public void ConnectingAgainAfterTheControllerClosedSubscribesAgain()
        {
            _rcp.Connect();
            RobEventSubscription subscription = new RobEventSubscription();
            List<string> values = Subscribe(subscription);

            _standIn.Dispose();
            Assert.True(ScannerTests.WaitFor(() => { lock (_states) { return _states.Contains(false); } }, 2000));
            Assert.False(_rcp.Connected);

            _standIn = new ControllerStandIn.ControllerStandIn(1);
            Assert.True(_rcp.Connect());
            Set("again");
            Assert.True(ScannerTests.WaitFor(() => { lock (values) { return values.Contains("again"); } }, 3000));
            _rcp.Unsubscribe(subscription);
        }

        [Fact]
        public void OnlyTheConnectionThatMissesThreeAyaChecksIsLost()
        {
            using (ControllerStandIn.ControllerStandIn other = new ControllerStandIn.ControllerStandIn(1, "127.0.0.3"))
            {
                // Connecting again while the first connection's AYA check still sleeps
                _rcp.Connect();
                _standIn.Dispose();
                Assert.True(ScannerTests.WaitFor(() => !_rcp.Connected, 2000));
                _standIn = new ControllerStandIn.ControllerStandIn(1);
                Assert.True(_rcp.Connect());
                _standIn.Hung = true;
                ITransport otherRcp = Controllers.GetController("127.0.0.3").RCP;
                Assert.True(otherRcp.Connect());

                // The AYA check runs every 30 s, so the third miss comes after 90 s
                System.Threading.Thread.Sleep(80000);
                // At 80 s fewer than three checks have been missed, so the connection must still
                // be up. The next wait of up to 20 s covers the third miss near 90 s.
                Assert.True(_rcp.Connected);
                Assert.True(ScannerTests.WaitFor(() => !_rcp.Connected, 20000));
                Assert.True(otherRcp.Connected);
            }
        }
    }
}
