using System;

namespace DRAVEVIO.Robotics.Paint.Collections
{
    /// <summary>
    /// A byte buffer that grows as data is appended and is consumed from its front
    /// </summary>
    public class MemoryBuilder
    {
        private byte[] _data;
        private int _length;

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryBuilder"/> class.
        /// </summary>
        /// <param name="capacity">The initial capacity in bytes</param>
        public MemoryBuilder(int capacity)
        {
            _data = new byte[capacity];
        }

        /// <summary>
        /// Number of bytes held
        /// </summary>
        public int Length
        {
            get { return _length; }
        }

        public byte this[int index]
        {
            get { return _data[index]; }
        }

        /// <summary>
        /// Appends the first count bytes of data.
        /// </summary>
        public void Append(byte[] data, int count)
        {
            if (_length + count > _data.Length)
            {
                Array.Resize(ref _data, Math.Max(_data.Length * 2, _length + count));
            }
            Array.Copy(data, 0, _data, _length, count);
            _length += count;
        }

        /// <summary>
        /// Finds the first occurrence of a pattern.
        /// </summary>
        /// <returns>Its index, or -1</returns>
        public int IndexOf(byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= _length; i++)
            {
                int k = 0;
                while (k < pattern.Length && _data[i + k] == pattern[k])
                {
                    k++;
                }
                if (k == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Copies count bytes from start.
        /// </summary>
        public byte[] Get(int start, int count)
        {
            byte[] result = new byte[count];
            Array.Copy(_data, start, result, 0, count);
            return result;
        }

        /// <summary>
        /// Removes count bytes from start.
        /// </summary>
        public void Remove(int start, int count)
        {
            Array.Copy(_data, start + count, _data, start, _length - start - count);
            _length -= count;
        }

        /// <summary>
        /// Removes the bytes before the first occurrence of a signature; nothing when there is none,
        /// since a message can arrive split inside its signature.
        /// </summary>
        public void TruncBeforeSignature(byte[] signature)
        {
            int index = IndexOf(signature);
            if (index > 0)
            {
                Remove(0, index);
            }
        }

        /// <summary>
        /// Removes all bytes.
        /// </summary>
        public void Empty()
        {
            _length = 0;
        }
    }
}
