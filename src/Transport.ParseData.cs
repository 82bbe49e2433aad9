using System.Collections.Generic;

using DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC.Internal;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC
{
    internal partial class Transport
    {
        /// <summary>
        /// Parses one message from the controller. AYA messages and events are handled here.
        /// </summary>
        /// <param name="data">The message, from its signature on</param>
        /// <param name="result">Set to the Control2 field, the status of a reply</param>
        /// <returns>The RADs of a reply; null for an AYA message or an event</returns>
        private IList<RobData> ParseData(ref byte[] data, ref uint result)
        {
            ushort transaction = (ushort)(data[_offsetRLMTransaction] << 8 | data[_offsetRLMTransaction + 1]);
            RAMCauseOfTransmission cause = (RAMCauseOfTransmission)data[_offsetRAMCauseOfTrans];
            int radCount = data[_offsetRAMCauseOfTrans + 1];
            result = (uint)data[_offsetRAMControl2] << 24 | (uint)data[_offsetRAMControl2 + 1] << 16 | (uint)data[_offsetRAMControl2 + 2] << 8 | data[_offsetRAMControl2 + 3];

            List<RobData> list = new List<RobData>();
            int offset = _RLMHdrSize + _RAMHdrSize;
            for (int i = 0; i < radCount; i++)
            {
                int length = data[offset] << 8 | data[offset + 1];
                byte[] payload = new byte[length - _RADHdrSize];
                System.Array.Copy(data, offset + _RADHdrSize, payload, 0, payload.Length);
                list.Add(new RobData(transaction, payload));
                // RADs are padded to 32 bit
                offset += (length + 3) & ~3;
            }

            if (cause == RAMCauseOfTransmission.AYA)
            {
                _ayaRecived = true;
                return null;
            }
            if (cause == RAMCauseOfTransmission.CyclicEvent || cause == RAMCauseOfTransmission.SpontEvent)
            {
                lock (_queueEvent)
                {
                    foreach (RobData robData in list)
                    {
                        _queueEvent.Enqueue(robData);
                    }
                }
                _autoResetEventEvent.Set();
                return null;
            }
            return list;
        }
    }
}
