using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>One revision of a document.</summary>
    public interface IRevision
    {
        /// <summary>
        /// Every field is a string, timestamp included, so it can be compared directly with the
        /// string values of the target revision.
        /// </summary>
        string RevID { get; }
        string RevTimeStamp { get; }
        string RevComment { get; }
        string RevEmail { get; }
        /// <summary>Compares with the target revision properties and returns what to update.</summary>
        string CheckUpdate(Dictionary<string, string> targetRevision);
    }
}
