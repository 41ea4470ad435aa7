/*
 * Lets a parser take bytes from an array in order, with a cursor that moves only when a read
 * succeeds.
 */
using System;

namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    /// <summary>
    /// Reads a byte array front to back; Pop and Peek give null when too few bytes are left.
    /// </summary>
    public class ByteBuffer
    {
        private readonly byte[] m_data;
        private int m_position;

        public ByteBuffer(byte[] data)
        {
            // A null array is read as empty, so every read then returns null except a read of zero
            // bytes, which returns an empty array.
            m_data = data ?? new byte[0];
        }

        public bool Has(int count)
        {
            return m_data.Length - m_position >= count;
        }

        public byte? Peek()
        {
            return Has(1) ? m_data[m_position] : (byte?)null;
        }

        public byte[] Peek(int count)
        {
            if (count < 0 || !Has(count))
            {
                return null;
            }
            byte[] result = new byte[count];
            Array.Copy(m_data, m_position, result, 0, count);
            return result;
        }

        public byte[] Pop(int count)
        {
            // A failed read leaves the position unchanged: with 5 bytes, Pop(3) succeeds, a second
            // Pop(3) returns null at position 3, and PopToEnd then returns the last 2.
            byte[] result = Peek(count);
            if (result != null)
            {
                m_position += count;
            }
            return result;
        }

        public byte[] PopToEnd()
        {
            return Pop(m_data.Length - m_position);
        }
    }
}
