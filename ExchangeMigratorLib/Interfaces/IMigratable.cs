using Zaltavex.ExchangeMigratorJournal.Delegates;
using Zaltavex.ExchangeMigratorLib.Enums;
using Zaltavex.ExchangeMigratorLib.MigrationCore.Base;

namespace Zaltavex.ExchangeMigratorLib.Interfaces
{
	/// <summary>
	/// A unit of migration work that is explored, migrated and completed. Explored, Migrated and
	/// Completed report each step separately from MigrationState.
	/// </summary>
	public interface IMigratable
	{
        /// <summary>
        /// Determines whether the folder was explored
        /// </summary>
        bool Explored { get; }

        /// <summary>
        /// Determines whether the folder was migrated
        /// </summary>
        bool Migrated { get; }

        /// <summary>
        /// Determines whether the process of migration was completed
        /// </summary>
        bool Completed { get; }

		ProcessState MigrationState { get; }


        /// <summary>
        /// Starts exploring this migratable
        /// </summary>
		void Explore();

		void Migrate();
        
        /// <summary>
        /// Starts a thread aborting
        /// </summary>
        void Abort();

		void FetchItems();

        void Complete();

		event MigrationEventDelegate MigrationFinished;

        /// <summary>
        /// Event handles adding new object (IMigratable) to the queue expected for exploration
        /// </summary>
		event NewItemIsFoundEventHandler NewItemIsFound;
	}
}
