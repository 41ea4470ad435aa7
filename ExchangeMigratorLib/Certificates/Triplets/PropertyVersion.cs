namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
	/// <summary>
	/// version number
	/// </summary>
	public class PropertyVersion : Triplet
	{
        // ctor
        public PropertyVersion(short tag, short length, byte[] data)
            : base(tag, length, data)
		{
		}
	}
}
