/*
 * Decodes one tag-length-value record from a ByteBuffer into a typed Triplet subclass. Create pops
 * a two-byte little-endian tag, then a two-byte little-endian length, then exactly that many data
 * bytes, and picks the subclass from the tag constants below. The base class only stores the three
 * values. A short read, a length of zero or less, or an unknown tag all end in
 * CryptographicException, so a caller either gets a typed triplet or an exception.
 */
using System;
using System.Security.Cryptography;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Certificates.Triplets;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.Certificates
{
    public abstract class Triplet
    {
        // property version (byte [0] == 0x01)
        public const short C_PropertyVersion = 1;

        // encryption type (byte [0] == 0x06)
        // e.g. 06000400 00000003 - RC2
        public const short C_EncryptionType = 6;

        // default certificate type (byte [0] == 0x20)
        public const short C_Defaults = 32;

        // ascii display name of the recepient
        public const short C_AsciiDisplayName = 11;

        // unicode display name of the recepient
        public const short C_UnicodeDisplayName = 81;

        // key exchange sha1 hash
        public const short C_KeyExSha1Hash = 34;

        // signature sha1 hash
        public const short C_SignSha1Hash = 9;

        // public key exchange certificate
        public const short C_KeyExchangeCertificate = 3;

        // public signature certificate
        public const short C_SignCertificate = 8;

        // certificate chain - ignored
        public const short C_ChainCertificate = 4;

        // asymetric capabilities - ignore for now
        public const short C_AsymetricCapabilities = 2;

        // time when key was imported (typically both keys are equal)
        public const short C_SavedTime = 13;

        /// <summary>
        /// Each subclass passes its decoded header and data straight through, and the base keeps
        /// them read-only.
        /// </summary>
        protected Triplet(short tag, short length, byte[] data)
        {
            m_tag = tag;
            m_length = length;
            m_data = data;
        }

        public static Triplet Create(ref ByteBuffer buffer, Helper log)
        {
            // The -1 values stay in the exception message when the tag or the length could not be
            // read.
            short tag = -1;
            short length = -1;
            byte[] data = null;

            byte[] next;

            if (null != (next = buffer.Pop(2)))
            {
                // Little-endian: the bytes 0x0B 0x00 give 11, which is C_AsciiDisplayName.
                tag = (short)((next[1] << 8) + next[0]);

                if (null != (next = buffer.Pop(2)))
                {
                    // Same little-endian read, then a cast to short. The bytes 0x00 0x80 give
                    // 32768, which the cast turns into -32768. Any length of 32768 or more
                    // therefore fails the length > 0 test and throws.
                    length = (short)((next[1] << 8) + next[0]);

                    log.WriteLog(LogLevel.TRACE, string.Format("Decoding triplet: tag={0}, length={1}", tag, length));

                    // A zero-length record falls through to the throw, so empty triplets are
                    // rejected rather than created.
                    if (length > 0)
                    {
                        data = new byte[length];
                        // The data bytes are popped only after the header is read, so the buffer
                        // moves past the whole record before the tag is checked.
                        if (null != (next = buffer.Pop(length)))
                        {
                            next.CopyTo(data, 0);
                            switch (tag)
                            {
                                case C_UnicodeDisplayName:
                                    return new UnicodeDisplayName(tag, length, data);
                                case C_SignSha1Hash:
                                    return new SignSha1Hash(tag, length, data);
                                case C_KeyExSha1Hash:
                                    return new KeyExSha1Hash(tag, length, data);
                                case C_Defaults:
                                    return new Defaults(tag, length, data);
                                case C_SavedTime:
                                    return new SavedTime(tag, length, data);
                                case C_KeyExchangeCertificate:
                                    return new KeyExchangeCertificate(tag, length, data);
                                case C_SignCertificate:
                                    return new SignCertificate(tag, length, data);
                                case C_AsciiDisplayName:
                                    return new AsciiDisplayName(tag, length, data);
                                case C_ChainCertificate:
                                    return new ChainCertificate(tag, length, data);
                                case C_EncryptionType:
                                    return new EncryptionType(tag, length, data);
                                case C_AsymetricCapabilities:
                                    return new AsymetricCapabilities(tag, length, data);
                                case C_PropertyVersion:
                                    return new PropertyVersion(tag, length, data);
                                // Unknown tags are not skipped; they reach the throw below, which
                                // also aborts Certificate.Parse.
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            // Reached on any short read, non-positive length or unrecognized tag.
            throw new CryptographicException(string.Format("Failed to create triplet. Data: tag={0}, length={1}, data={2}", tag, length, data));
        }

        private readonly short m_tag;
        private readonly short m_length;
        private readonly byte[] m_data;
    }
}
