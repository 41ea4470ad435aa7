namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A file attached to a source item.</summary>
    public interface IAttachment
    {
        string Name { get; }
        string MediaType { get; }
        string Base64Body { get; }
        long BodySize { get; }
        /// <summary>
        /// Fills the attachment's body.
        /// </summary>
        void Load();
    }
}
