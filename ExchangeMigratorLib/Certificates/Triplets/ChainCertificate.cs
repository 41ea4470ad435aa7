namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
	/**Checksumed chain certificate*/
	/// only have header in this triplets
	public class ChainCertificate : Triplet
	{
        // ctor
        public ChainCertificate(short tag, short length, byte[] data)
            : base(tag, length, data)
		{
		}
	}
}
