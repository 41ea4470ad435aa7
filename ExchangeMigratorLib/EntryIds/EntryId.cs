namespace Zaltavex.ExchangeMigratorLib.EntryIds
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using Zaltavex.ExchangeMigratorDefs.Utils;
    using Zaltavex.ZaltavexUtils.Log;

    /// <summary>
    /// Base for EntryIds parsers
    /// </summary>
    public abstract class EntryId
    {
        /// <summary>
        /// Buffer for EntryId parsing
        /// </summary>
        protected ByteBuffer m_buffer;

        /// <summary>
        /// Data specifications
        /// </summary>
        protected static byte[] c_oneOffUid = new byte[] { 0x81, 0x2b, 0x1f, 0xa4, 0xbe, 0xa3, 0x10, 0x19, 0x9d, 0x6e, 0x00, 0xdd, 0x01, 0x0f, 0x54, 0x02 };
        /// <summary>
        /// Each 16-byte table is a provider UID, compared in Create against bytes 4 to 19 of the
        /// input.
        /// </summary>
        protected static byte[] c_addressBookUid = new byte[] { 0xdc, 0xa7, 0x40, 0xc8, 0xc0, 0x42, 0x10, 0x1a, 0xb4, 0xb9, 0x08, 0x00, 0x2b, 0x2f, 0xe1, 0x82 };
        protected static byte[] c_contactAddressUid = new byte[] { 0xfe, 0x42, 0xaa, 0x0a, 0x18, 0xc7, 0x1a, 0x10, 0xe8, 0x85, 0x0b, 0x65, 0x1c, 0x24, 0x00, 0x00 };
        protected static byte[] c_personalDistributionListUid = new byte[] { 0xfe, 0x42, 0xaa, 0x0a, 0x18, 0xc7, 0x1a, 0x10, 0xe8, 0x85, 0x0b, 0x65, 0x1c, 0x24, 0x00, 0x00 };


        /// <summary>
        /// True if input was succesfully parsed
        /// </summary>
        protected bool m_isValid;

        /// <summary>
        /// True if input was succesfully parsed
        /// </summary>
        public bool IsValid { get { return m_isValid; } }

        /// <summary>
        /// Lower bits of OneOffUid GUID
        /// </summary>
        public static long OneOffUidLower { get { return BitConverter.ToInt64(c_oneOffUid, 0); } }

        /// <summary>
        /// Lower bits of AddressBookUid GUID
        /// </summary>
        public static long AddressBookUidLower { get { return BitConverter.ToInt64(c_addressBookUid, 0); } }

        /// <summary>
        /// Lower bits of ContactAddressUid GUID
        /// </summary>
        public static long ContactAddressUidLower { get { return BitConverter.ToInt64(c_contactAddressUid, 0); } }

        /// <summary>
        /// Lower bits of PersonalDistributionListUid GUID
        /// </summary>
        public static long PersonalDistributionListUidLower { get { return BitConverter.ToInt64(c_personalDistributionListUid, 0); } }

        /// <summary>
        /// Upper bits of OneOffUid GUID
        /// </summary>
        public static long OneOffUidUpper { get { return BitConverter.ToInt64(c_oneOffUid, 8); } }

        /// <summary>
        /// Upper bits of AddressBookUid GUID
        /// </summary>
        public static long AddressBookUidUpper { get { return BitConverter.ToInt64(c_addressBookUid, 8); } }

        /// <summary>
        /// Upper bits of ContactAddressUid GUID
        /// </summary>
        public static long ContactAddressUidUpper { get { return BitConverter.ToInt64(c_contactAddressUid, 8); } }

        /// <summary>
        /// Upper bits of PersonalDistributionListUid GUID
        /// </summary>
        public static long PersonalDistributionListUidUpper { get { return BitConverter.ToInt64(c_personalDistributionListUid, 8); } }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="buffer">Input with encoded data</param>
        protected EntryId(ByteBuffer buffer)
        {
            // Each subclass passes a fresh ByteBuffer, so the read position starts at byte 0.
            m_buffer = buffer;
        }

        /// <summary>
        /// Decode input and return appropriate parser
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static EntryId Create(byte[] input)
        {
            // Returns null when the input is shorter than 20 bytes, the flags are nonzero, or the
            // provider UID matches no table. Subclasses get the original input rather than this
            // consumed buffer, so each one skips the same 4 + 16 bytes again.
            EntryId eID = null;
            ByteBuffer buffer = new ByteBuffer(input);

            if (buffer.Has(4))
            {
                if (BitConverter.ToInt32(buffer.Pop(4), 0) == 0)
                {
                    if (buffer.Has(16))
                    {
                        byte[] providerUID = buffer.Pop(16);
                        // The UID is compared as two 64-bit halves. Both sides are read with
                        // BitConverter in the same machine byte order, so byte order does not
                        // affect the match.
                        long lowerBits = BitConverter.ToInt64(providerUID, 0);
                        long upperBits = BitConverter.ToInt64(providerUID, 8);

                        if (lowerBits == OneOffUidLower && upperBits == OneOffUidUpper)
                        {
                            eID = new OneOffEntryId(input);
                        }
                        else if (lowerBits == AddressBookUidLower && upperBits == AddressBookUidUpper)
                        {
                            eID = new AddressBookEntryId(input);
                        }
                        else if (lowerBits == ContactAddressUidLower && upperBits == ContactAddressUidUpper)
                        {
                            eID = new ContactAddressEntryId(input);
                        }
                        else if (lowerBits == PersonalDistributionListUidLower && upperBits == PersonalDistributionListUidUpper)
                        {
                            eID = new PersonalDistributionListEntryID(input);
                        }
                    }
                }
            }

            return eID;
        }

        /// <summary>
        /// Return bits of input byte
        /// </summary>
        /// <param name="input">Input data</param>
        /// <param name="offset">Offset, first bit is index 0</param>
        /// <param name="length">Number of bits to return</param>
        /// <returns></returns>
        protected byte GetBits(byte input, int offset, int length)
        {
            // Returns length bits starting offset bits from the most significant bit. The inner
            // (byte) cast drops the bits shifted past bit 7; without it the right shift would
            // bring them back. Example: GetBits(0xB6, 1, 2): 1011 0110 << 1 gives 0110 1100, and
            // >> 6 gives 01 = 1.
            return (byte)((byte)(input << offset) >> (8 - length));
        }
    }

    /// <summary>
    /// Contact address entry identifier
    /// </summary>
    /// <remarks>
    /// The ContactAddressEntryID structure identifies an Address Book contact email address that is available in an entry within the address book container referenced by this PR_CONTAINER_ENTRYID property value.
    /// 
    /// Specification https://msdn.microsoft.com/en-us/library/ee203482(v=exchg.80).aspx
    /// </remarks>
    public class ContactAddressEntryId : EntryId
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="input">Input with encoded data</param>
        public ContactAddressEntryId(byte[] input) : base(new ByteBuffer(input))
        {
            // 4 bytes for flag and 16 bytes for provider UID were parsed to select this parser.
            m_buffer.Pop(4 + 16);
        }
    }

    /// <summary>
    /// One off entry identifier
    /// </summary>
    /// <remarks>
    /// Specification https://msdn.microsoft.com/en-us/library/ee157528(v=exchg.80).aspx
    /// </remarks>
    public class OneOffEntryId : EntryId
    {
        public byte[] m_rawInput;

        /// <summary>
        /// Address type (see spec)
        /// </summary>
        public byte Mae { get; private set; }
        /// <summary>
        /// Encoded data (see spec)
        /// </summary>
        public byte Format { get; private set; }
        /// <summary>
        /// Support for content
        /// </summary>
        public bool M { get; private set; }
        /// <summary>
        /// Recipient display name and address type are encoded as Unicode. Email address might be encoded as Unicode or as ASCII
        /// </summary>
        public bool U { get; private set; }
        /// <summary>
        /// Old client doesn't support unicode
        /// </summary>
        public bool L { get; private set; }

        /// <summary>
        /// Display name 
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// Address type
        /// </summary>
        public string AddressType { get; private set; }

        /// <summary>
        /// Email address
        /// </summary>
        public string EmailAddress { get; private set; }

        private Zaltavex.ZaltavexUtils.Log.Logger.Helper m_log = new Zaltavex.ZaltavexUtils.Log.Logger.Helper("OneOffEntryId");

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="input">Input with encoded data</param>
        public OneOffEntryId(byte[] input) : base(new ByteBuffer(input))
        {
            // The copy is kept for byte logs, so later changes to the caller's array do not alter
            // what gets logged.
            m_rawInput = new byte[input.Length];
            input.CopyTo(m_rawInput, 0);
            // 4 bytes for flag and 16 bytes for provider UID were parsed to select this parser.
            m_buffer.Pop(4 + 16);

            Parse();
        }

        /// <summary>
        /// Parse the input
        /// </summary>
        private void Parse()
        {
            // Clean previous settings
            m_isValid = false;

            if (m_buffer.Has(2))
            {
                // Version must be 0x0000
                if (m_buffer.Pop(2)[0] == 0x0)
                {
                    if (m_buffer.Has(2))
                    {
                        byte[] encodedData = m_buffer.Pop(2);

                        // Bit padding: first bit is 0
                        if (GetBits(encodedData[0], 0, 1) == 0)
                        {
                            // Bit layout, counted from the most significant bit. The first byte
                            // holds pad(1), Mae(2), Format(4) and M(1). The second byte holds
                            // U(1), R(2), L(1) and pad(4). The offsets plus lengths add up to 8 in
                            // each byte.
                            Mae = GetBits(encodedData[0], 1, 2);
                            Format = GetBits(encodedData[0], 3, 4);
                            M = GetBits(encodedData[0], 7, 1) != 0;
                            U = GetBits(encodedData[1], 0, 1) != 0;

                            // R must be zero
                            if (GetBits(encodedData[1], 1, 2) != 0)
                            {
                                m_log.WriteByteLog("Invalid R", m_rawInput);
                            }

                            L = GetBits(encodedData[1], 3, 1) != 0;
                            // If the low four bits of the second byte are nonzero, the values are
                            // not read and IsValid stays false.
                            if (GetBits(encodedData[1], 4, 4) == 0)
                            {
                                m_log.WriteLog(LogLevel.trace, "Reading values");
                                m_isValid = ReadValues();
                            }
                            else
                            {
                                m_log.WriteLog(LogLevel.error, "Final padding is not 0x0000, specification malformated");
                            }
                        }
                        else
                        {
                            m_log.WriteLog(LogLevel.error, "Padding is not 0x0, specification malformated");
                        }
                    }
                    else
                    {
                        m_log.WriteLog(LogLevel.error, "Parse of MAE/Format/M/U/R/L failed, nothing to parse");
                    }
                }
                else
                {
                    m_log.WriteLog(LogLevel.error, "Version of OneOffEntryId is not 0x0000 according the specification");
                }
            }
            else
            {
                m_log.WriteLog(LogLevel.error, "Nothing to parse");
            }
        }


        // bitwise reverse a byte
        public static byte Reverse(byte inByte)
        {
            // Mirrors the bit order. The mask walks from bit 7 down, and each set bit enters at
            // the top before being shifted right, so the first bit tested ends up lowest. Example:
            // 0x01 becomes 0x80, and 0xC0 becomes 0x03.
            byte resultByte = 0;
            byte mask = 128;
            for (; mask > 0; mask = (byte)(mask >> 1))
            {
                resultByte = (byte)(resultByte >> 1);
                byte andByte = (byte)(inByte & mask);
                if (andByte != 0)
                {
                    resultByte = (byte)(resultByte | 128);
                }
            }
            return resultByte;
        }

        /// <summary>
        /// Read next attributes and return true if reading were succesfull
        /// </summary>
        /// <returns></returns>
        private bool ReadValues()
        {
            // Splits the remaining bytes into zero-terminated values, each unit being 2 bytes when
            // U is set and 1 otherwise. Bytes after the last terminator never reach valueList, and
            // an odd trailing byte in Unicode mode is never read. Example in ASCII: "x\0SMTP\0y\0"
            // gives three values.
            bool result = false;

            byte[] currentValue;
            List<byte> valueBytes = new List<byte>();
            List<List<byte>> valueList = new List<List<byte>>();
            int step = U ? 2 : 1;

            m_log.WriteLog(LogLevel.trace, string.Format("Getting size {0}", step));

            while (m_buffer.Has(step))
            {
                currentValue = m_buffer.Pop(step);

                // A zero unit ends a value. In Unicode mode both bytes must be zero, so a UTF-16
                // unit like 0x41 0x00 stays part of the text. Byte order does not matter for a
                // zero test.
                if ((step == 2 && BitConverter.ToInt16(currentValue, 0) == 0) || (step == 1 && currentValue[0] == 0))
                {
                    valueList.Add(valueBytes);
                    valueBytes = new List<byte>();
                }
                else
                {
                    valueBytes.Add(currentValue[0]);
                    if (step == 2)
                    {
                        valueBytes.Add(currentValue[1]);
                    }
                }
            }
            m_log.WriteLog(LogLevel.trace, "Size obtained");
            // Exactly three terminated values are required: display name, address type and email
            // address. A fourth terminator, even with an empty value after it, gives a count of 4
            // and makes the entry invalid.
            if (valueList.Count == 3)
            {
                if (U)
                {
                    DisplayName = Encoding.Unicode.GetString(valueList[0].ToArray());
                    AddressType = Encoding.Unicode.GetString(valueList[1].ToArray());
                    EmailAddress = Encoding.Unicode.GetString(valueList[2].ToArray());
                }
                else
                {
                    DisplayName = Encoding.ASCII.GetString(valueList[0].ToArray());
                    AddressType = Encoding.ASCII.GetString(valueList[1].ToArray());
                    EmailAddress = Encoding.ASCII.GetString(valueList[2].ToArray());
                }

                result = true;
            }
            else
            {
                m_log.WriteLog(LogLevel.error, "Arrays are not complete");
            }

            return result;
        }
    }

    /// <summary>
    /// Personal distribution list
    /// </summary>
    public class PersonalDistributionListEntryID : EntryId
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="input">Input with encoded data</param>
        public PersonalDistributionListEntryID(byte[] input) : base(new ByteBuffer(input))
        {
            // 4 bytes for flag and 16 bytes for provider UID were parsed to select this parser.
            m_buffer.Pop(4 + 16);
        }
    }
}
