namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
	/// certificate that we are searching for
	/// there shouldnt be more than one of these.
	public class KeyExchangeCertificate : Triplet
	{
        // ctor
        public KeyExchangeCertificate(short tag, short length, byte[] data)
            : base(tag, length, data)
		{
		}
	}
}
