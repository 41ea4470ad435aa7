namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
    /// <summary>
    /// Nullable int SIGN if the key is signing key
    /// Nullable int ENCRYPT if the key is encrypt key
    /// </summary>
	public class AsymetricCapabilities : Triplet
	{
        // ctor
        public AsymetricCapabilities(short tag, short length, byte[] data)
            : base(tag, length, data)
		{
		}
	}
}
