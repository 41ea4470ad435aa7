/*
 * Builds an entry identifier from raw bytes. The constructor wraps the input in a ByteBuffer,
 * discards the first 20 bytes and runs Parse, which pops up to two 4-byte values into a local;
 * m_isValid stays false on every path.
 */
using Zaltavex.ExchangeMigratorDefs.Utils;

namespace Zaltavex.ExchangeMigratorLib.EntryIds
{
    public class AddressBookEntryId : EntryId
    {
        public AddressBookEntryId(byte[] input)
            : base(new ByteBuffer(input))
        {
            m_buffer.Pop(20);

            Parse();
        }

        private void Parse()
        {
            m_isValid = false;

            if (m_buffer.Has(4))
            {
                var indexOfEntry = m_buffer.Pop(4);
                if (m_buffer.Has(4))
                {
                    indexOfEntry = m_buffer.Pop(4);
                }
            }
        }
    }
}
