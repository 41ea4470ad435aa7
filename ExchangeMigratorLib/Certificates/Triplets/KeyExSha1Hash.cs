namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
	/// <summary>
	///    Key-exchange hash
	/// </summary>
	public class KeyExSha1Hash : Triplet
	{
        // ctor
        public KeyExSha1Hash(short tag, short length, byte[] data)
            : base(tag, length, data)
		{
		}
	}
}
