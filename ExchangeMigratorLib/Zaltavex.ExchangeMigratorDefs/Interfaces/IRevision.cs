// Stand-in for the missing source-abstraction contract of the same name: own code written from the callers and
// implementers in this repository; not the vendor's code.
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>One revision of a document.</summary>
    public interface IRevision
    {
        string RevID { get; }
        string RevTimeStamp { get; }
        string RevComment { get; }
        string RevEmail { get; }
        /// <summary>Compares with the target revision properties and returns what to update.</summary>
        string CheckUpdate(Dictionary<string, string> targetRevision);
    }
}
