/*
 * Implements the X-MASTERAUTH challenge-response login used by MasterAuth. ImapX sends the bare
 * command. Because TwoWayProcessing is on, ImapX passes the server's continuation line to
 * AppendCommandData, and the bytes it returns answer the challenge.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using ImapX;
using ImapX.Authentication;

namespace Zaltavex.ExchangeMigratorLib.IMAP
{
    public class MasterAuthCredentials : ImapCredentials
    {
        private readonly string m_masterAuthPass;

        public MasterAuthCredentials(string masterAuthPass)
        {
            m_masterAuthPass = masterAuthPass;
            this.TwoWayProcessing = true;
        }

        /// <summary>
        /// Offered whatever capabilities the server advertises.
        /// </summary>
        public override bool IsSupported(Capability capabilities)
        {
            return true;
        }

        public override void ProcessCommandResult(string data)
        {

        }

        public override string ToCommand(Capability capabilities)
        {
            return "X-MASTERAUTH";
        }

        public override byte[] AppendCommandData(string serverResponse)
        {
            // Only a leading "+ " continuation marker is removed; the rest of the line is treated
            // as the challenge.
            if (serverResponse.StartsWith("+ "))
            {
                serverResponse = serverResponse.Remove(0, 2);
            }

            var buffer = System.Text.Encoding.ASCII.GetBytes(serverResponse + m_masterAuthPass);

            var hash = new MD5CryptoServiceProvider().ComputeHash(buffer);

            // The MD5 of the challenge text with the password appended is turned from
            // BitConverter's "AB-CD-..." form into 32 lowercase hex digits with a trailing
            // newline.
            var challenge = BitConverter
                .ToString(hash).Replace("-", "") + "\n";
            challenge = challenge.ToLower();

            return System.Text.Encoding.ASCII.GetBytes(challenge);
        }
    }
}
