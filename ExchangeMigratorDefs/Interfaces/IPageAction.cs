using System;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces {
    /// <summary>
    /// Interface representing a wizard page action.
    /// </summary>
    public interface IPageAction {
        /// <summary>
        /// Handlers get no arguments; the outcome is read from IsActionSuccessful and
        /// ActionMessage.
        /// </summary>
        event Action ActionCompleted;

        bool IsActionAvailable { get; }
        bool IsActionSuccessful { get; }
        string ActionMessage { get; }

        void Action();
    }
}
