namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
	///**Display name in ASCII encoding.*/
	/// assuming this since there is already unicode one in C_UnicodeDisplayName
	public class AsciiDisplayName : Triplet
	{
        // ctor
        public AsciiDisplayName(short tag, short length, byte[] data)
            : base(tag, length, data)
		{
		}
	}
}
