// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A file attached to a source item.</summary>
    public interface IAttachment
    {
        string Name { get; }
        string MediaType { get; }
        string Base64Body { get; }
        long BodySize { get; }
        void Load();
    }
}
