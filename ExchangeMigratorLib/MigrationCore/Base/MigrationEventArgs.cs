/*
 * Event argument type for migration events, carrying no data beyond EventArgs.
 */
using System;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;

namespace Zaltavex.ExchangeMigratorLib.MigrationCore.Base
{
    public class MigrationEventArgs : EventArgs
    {
        public MigrationEventArgs()
        {
        }
    }
}
