namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
	/// certificate for the signature
	/// we probably dont need this, as we can already find the sign hash in easier way
	public class SignCertificate : Triplet
	{
        // ctor
        public SignCertificate(short tag, short length, byte[] data)
            : base(tag, length, data)
		{
		}
	}
}
