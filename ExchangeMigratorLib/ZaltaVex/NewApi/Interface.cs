namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
    /// <summary>
    /// Its only member reports the default namespace for elements.
    /// </summary>
    public interface IQuery
    {
        /// <summary>
        /// Gets default namespace for elements
        /// </summary>
        /// <returns>Default namespace</returns>
        string GetDefaultNs();
    }
}
