namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
	/// <summary>
	/// sha1-signature-hash
	/// </summary>
	public class SignSha1Hash : Triplet
	{
        // ctor
        public SignSha1Hash(short tag, short length, byte[] data)
            : base(tag, length, data)
		{
		}
	}
}
