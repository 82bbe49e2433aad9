using System;
using System.Collections.Generic;
using System.Reflection;
using System.Net;

using DRAVEVIO.Robotics.Paint.Controller.IRC5;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC
{
    /// <summary>
    /// The RAPID Communication controller manager
    /// </summary>
    public sealed class Controllers
    {
        /// <summary>
        /// The default send port
        /// </summary>
        private const int _SendPort = 5512;
        /// <summary>
        /// The default receive port
        /// </summary>
        private const int _ReceivePort = 5513;

        /// <summary>
        /// Weak references let a controller be collected once no caller holds it; dead entries stay
        /// in the list until UnregisterController sweeps them.
        /// </summary>
        private static List<WeakReference> m_Controllers;

        /// <summary>
        /// Initializes a new instance of the <see cref="Controllers"/> class.
        /// </summary>
        public Controllers()
        {
            // The list is static and shared by every instance, so it is created only by the first
            // constructor call.
            if (m_Controllers == null)
            {
                m_Controllers = new List<WeakReference>();
            }
        }

        /// <summary>
        /// Gets the controller for a IP address
        /// </summary>
        /// <param name="host">The host</param>
        /// <returns></returns>
        public static Controller GetController(string host)
        {
            return new Controllers()._GetController(host);
        }

        /// <summary>
        /// Gets the controller for a IP address
        /// </summary>
        /// <param name="host">The IP address</param>
        /// <param name="mockType">Mock type definition</param>
        /// <returns>The RCC Controller</returns>
        internal static Controller GetController(string host, System.Type mockType)
        {
            return new Controllers()._GetController(host, mockType);
        }

        /// <summary>
        /// Gets the controller for a IP address
        /// </summary>
        /// <param name="host">The IP address</param>
        /// <param name="mockType">Mock type definition</param>
        /// <returns></returns>
        private Controller _GetController(string host, System.Type mockType)
        {
            Controller controller = null;

            // A live controller already created for the same host string is returned, so callers
            // share one object per address.
            foreach (WeakReference wr in m_Controllers)
            {
                controller = wr.Target as Controller;
                if (controller != null)
                {
                    if (controller.RCP.Host.Equals(host))
                    {
                        return controller;
                    }
                }
            }

            // The mock type must declare a non-public instance constructor taking a Transport; the
            // first one found is invoked.
            ConstructorInfo[] cis = mockType.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance);
            ConstructorInfo ci = cis[0];
            // IPAddress.Parse throws on a host name or malformed address, so host must be a
            // literal IP.
            controller = ci.Invoke(new object[] { new Transport(System.Net.IPAddress.Parse(host)) }) as Controller;
            // The weak reference does not track resurrection, so the entry dies as soon as the
            // controller is unreachable.
            m_Controllers.Add(new WeakReference(controller, false));

            return controller;
        }

        /// <summary>
        /// Gets the controller for a IP address
        /// </summary>
        /// <param name="host">The IP address</param>
        /// <returns>The RCC Controller</returns>
        private Controller _GetController(string host)
        {
            Controller controller = null;

            foreach (WeakReference wr in m_Controllers)
            {
                controller = wr.Target as Controller;
                if (controller != null)
                {
                    if (controller.RCP.Host.Equals(host))
                    {
                        return controller;
                    }
                }
            }

            // Reached only when no live entry matches, including when an earlier controller for
            // this host was collected.
            controller = new Controller(new Transport(System.Net.IPAddress.Parse(host)));
            m_Controllers.Add(new WeakReference(controller, false));

            return controller;
        }

        /// <summary>
        /// Gets the controller.
        /// </summary>
        /// <param name="controllerInfo">The controller info.</param>
        /// <returns></returns>
        public Controller GetController(ControllerInfo controllerInfo)
        {
            // Virtual controllers have no network transport, so no controller object is created
            // for them.
            if (controllerInfo.Virtual)
            {
                return null;
            }

            return GetController(controllerInfo.Host);
        }

        /// <summary>
        /// Unregisters the controller.
        /// </summary>
        /// <param name="controller">The controller.</param>
        internal void UnregisterController(Controller controller)
        {
            try
            {
                List<WeakReference> wrs = new List<WeakReference>();
                // Besides the requested controller, dead entries seen before it are also collected
                // for removal; scanning stops at the match.
                foreach (WeakReference wr in m_Controllers)
                {
                    if (wr.IsAlive)
                    {
                        if (wr.Target == controller)
                        {
                            wrs.Add(wr);
                            break;
                        }
                    }
                    else
                    {
                        wrs.Add(wr);
                    }
                }

                // Removal happens in a second pass because the list cannot be changed while it is
                // being enumerated.
                foreach (WeakReference wr in wrs)
                {
                    m_Controllers.Remove(wr);
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }

        /// <summary>
        /// Scans the specified time.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <returns></returns>
        public IList<ControllerInfo> Scan(int time)
        {
            // The new scanner starts its own background scan loop; this explicit Scan only sends
            // an extra broadcast right away.
            Scanner tmp = new Scanner();
            tmp.Scan();

            // Replies arrive asynchronously during this wait, so the result holds only controllers
            // that answered within time milliseconds.
            System.Threading.Thread.Sleep(time);

            // Disposed, so that its receive socket does not take the replies of later scans
            IList<ControllerInfo> controllers = tmp.Controllers;
            ((IDisposable)tmp).Dispose();
            return controllers;
        }
    }
}
