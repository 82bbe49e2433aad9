/*
 * Pairs a subscription with the event data meant for it and runs the subscription's handler as a
 * worker-thread job. Any exception from the handler is logged there, so it does not leave Main.
 */
using System;

using DRAVEVIO.Robotics.Paint.Controller.IRC5.Internal;
using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.Paint.Threading;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC
{
    internal class ProcessEventData
    {
        public RobEventSubscription Subsription { get; private set; }
        public RobotEventData RobEventData { get; private set; }

        internal ProcessEventData(RobEventSubscription subscription, RobotEventData robEventData)
        {
            Subsription = subscription;
            RobEventData = robEventData;
        }
    }

    internal class JobProcessUnfilteredEvent : WorkerThread.JobBase
    {
        private ProcessEventData m_ProcessEventData;

        internal JobProcessUnfilteredEvent(ProcessEventData processEventData)
        {
            m_ProcessEventData = processEventData;
        }

        public override void Main()
        {
            try
            {
                // A job built with null data does nothing; a null Subsription or Handler throws
                // here and is only logged.
                if (m_ProcessEventData != null)
                {
                    m_ProcessEventData.Subsription.Handler(m_ProcessEventData.RobEventData);
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }
    }
}
