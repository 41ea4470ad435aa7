/*
 * Abstract base for items taking part in migration: subclasses must implement Explore and Abort,
 * while Migrate does nothing by default.
 */
using Zaltavex.ExchangeMigratorDefs.Items.Stats;

namespace Zaltavex.ExchangeMigratorLib.MigrationCore.Base
{
    public abstract class MigratableItem
    {
        public virtual bool Migrated { get; set; }

        protected MigratableItem() { }

        public abstract void Explore();
        public abstract void Abort();

        public virtual void Migrate()
        {
        }
    }
}
