using System;
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorDefs.Utils;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces {
    /// <summary>
    /// Interface representing a test performer.
    /// </summary>
    public interface ITestable {
        /// <summary>
        /// Returns a flag and a list of strings; how input is read depends on each implementation.
        /// </summary>
        Tuple<bool, List<string>> PerformTest(object input);
    }
}
