/*
 * Parses a byte blob made of tagged triplet records followed by an embedded X.509 certificate. The
 * constructor only wraps the bytes in a ByteBuffer, so Parse must be called before the certificate
 * properties return anything: m_certificate stays null until Parse reaches a 0x30 byte and hands
 * the rest of the buffer to X509Certificate. Every other record is decoded by Triplet.Create,
 * which advances the same buffer, and is kept in m_triplets in the order read.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Zaltavex.ExchangeMigratorDefs.Utils;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.Certificates
{
	public class Certificate
	{
		public X509Certificate CertificateData { get { return m_certificate; } }

		/// <summary>
		/// Null until Parse has built a certificate; GetPemCertificate relies on this to pick its
		/// fallback text.
		/// </summary>
		public byte[] CertificateRawData { get { return m_certificate != null ? m_certificate.GetRawCertData() : null; } }

		/// <summary>
		/// Requires Parse to have created a certificate first, because this getter has no null
		/// check.
		/// </summary>
		public string CertificateString { get { return m_certificate.GetRawCertDataString(); } }

		public string GetPemCertificate
		{
			get
			{
				if (CertificateRawData != null)
				{
					// InsertLineBreaks wraps the Base64 text every 76 characters between the PEM
					// markers.
					return string.Format("-----BEGIN CERTIFICATE-----\n{0}\n-----END CERTIFICATE-----", Convert.ToBase64String(CertificateRawData, Base64FormattingOptions.InsertLineBreaks));
				}
				return "INVALID CERTIFICATE";
			}
		}
		
		ByteBuffer m_buffer = null;
		X509Certificate m_certificate = null;
		List<Triplet> m_triplets = new List<Triplet>();
        private Helper m_log = new Helper("Certificate");


		public Certificate(byte[] data)
		{
            m_buffer = new ByteBuffer(data);
		}

		public void Parse()
		{
			byte? next;
			while (null != (next = m_buffer.Peek()))
			{
			    switch((byte) next)
				{
                    // A 0x30 byte ends triplet decoding, and all remaining bytes go to the
                    // X509Certificate constructor.
                    case 0x30:
                        byte[] X509data;
                        if (null != (X509data = m_buffer.PopToEnd()))
                        {
                            m_log.WriteLog(LogLevel.TRACE, "Creating X509 certificate");
                            m_certificate = new X509Certificate(X509data);
                        }
				        break;

                    default:
                        m_log.WriteLog(LogLevel.TRACE, "Creating triplet");
                        // A triplet header is four bytes (a two-byte tag and a two-byte length),
                        // so a null Peek(4) makes the buffer undecodable and Parse throws.
                        if (null != m_buffer.Peek(4))
                        {
                            m_log.WriteLog(LogLevel.TRACE, "Decoding triplet");
                            Triplet triplet = Triplet.Create(ref m_buffer, m_log);
                            m_log.WriteLog(LogLevel.TRACE, "Created triplet");
                            m_triplets.Add(triplet);
                        }
                        else
                        {
                            m_log.WriteLog(LogLevel.TRACE, "No more information in the buffer");
                            throw new CryptographicException("Invalid buffer. Cannot decode triplet");
                        }
                        break;
                }
			}
		}
	}
}
