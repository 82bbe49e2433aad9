/*
 * Wraps a reply from the controller together with its transaction number. The first four raw bytes
 * are read as a big-endian status word and the rest as the payload, which ToString decodes as code
 * page 1252 text without trailing NULs. RobResponse copies the transaction and records
 * Environment.TickCount when it is built.
 */
using System;
using System.Text;

using DRAVEVIO.Robotics.Paint.Controller.IRC5;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Transport.RC.Internal
{
    internal class RobData
    {
        #region Properties

        public byte[] RawData { get; private set;}

        public ushort Transaction { get; private set; }

        #endregion

        public RobData(ushort transaction, byte[] data)
        {
            RawData = data;
            Transaction = transaction;
        }

        public byte[] Data
        {
            get
            {
                // Four bytes are the status word, so a payload needs at least five. For example, 6
                // raw bytes give a 2-byte copy of raw bytes 4 and 5.
                if (RawData.Length < 5)
                    return null;

                byte[] buffer = new byte[RawData.Length - 4];
                for (int i = 0; i < RawData.Length - 4; i++)
                {
                    buffer[i] = RawData[i + 4];
                }
                return buffer; 
            }
        }

        public UInt32 HRESULT
        {
            get
            {
                // Big-endian: raw bytes 12 34 56 78 give 0x12345678.
                return ((UInt32)RawData[0] << 24) | ((UInt32)RawData[1] << 16) | ((UInt32)RawData[2] << 8) | RawData[3];
            }
        }

        public override string ToString()
        {
            byte[] data = this.Data;

            if (data == null)
                return String.Empty;

            // A single final zero byte is cut before decoding; otherwise any NULs left at the end
            // of the decoded text are trimmed.
            if (data[data.Length - 1] == 0)
                return System.Text.Encoding.GetEncoding(1252).GetString(data, 0, data.Length - 1); // trim ending \0
            else
                return System.Text.Encoding.GetEncoding(1252).GetString(data, 0, data.Length).TrimEnd(new char[1] { '\0' });
        }
    }

    internal class RobResponse
    {
        #region Properties
        public ushort Transaction { get; private set; }
        public Int32 Ticks { get; private set; }
        public RobData Data { get; private set; }
        #endregion

        public RobResponse(RobData data)
        {
            Ticks = Environment.TickCount;
            Transaction = data.Transaction;
            Data = data;
        }
    }
}
