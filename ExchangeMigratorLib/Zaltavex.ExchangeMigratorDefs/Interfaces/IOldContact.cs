namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A contact of an old Exchange (no vCard), given as an EAS body.</summary>
    public interface IOldContact : IItem
    {
        /// <summary>
        /// The contact as an EAS body, which this kind of source gives instead of a vCard.
        /// </summary>
        string GetEasBody();
    }
}
