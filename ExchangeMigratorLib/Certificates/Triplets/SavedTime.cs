namespace Zaltavex.ExchangeMigratorLib.Certificates.Triplets
{
	/// <summary>
	/// Time where this certificate was saved by the other party (?)
	/// </summary>
	public class SavedTime : Triplet
	{
        // ctor
        public SavedTime(short tag, short length, byte[] data)
            : base(tag, length, data)
		{
		}
	}
}
