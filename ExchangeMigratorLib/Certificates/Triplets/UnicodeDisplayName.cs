namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
    /// <summary>
    /// it should be the name of the certificate owner, but is garbled for some reason
    /// </summary>
    public class UnicodeDisplayName : Triplet
    {
        // ctor
        public UnicodeDisplayName(short tag, short length, byte[] data)
            : base(tag, length, data) 
        {
        }
    }
}
