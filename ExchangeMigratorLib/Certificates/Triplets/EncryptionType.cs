namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
	/// <summary>
	/// Encryption of this certificate has occurred
	/// </summary>
	public class EncryptionType : Triplet
	{
        // ctor
        public EncryptionType(short tag, short length, byte[] data)
            : base(tag, length, data)
		{
		}
	}
}
