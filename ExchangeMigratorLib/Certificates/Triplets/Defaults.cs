namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
	/** When a new certificate is added, the applications remember the key exchange capability */
	public class Defaults : Triplet
	{
        // ctor
        public Defaults(short tag, short length, byte[] data)
            : base(tag, length, data)
		{
		}
	}
}
