/*
 * Declares an event-handler signature that carries the sender and an ItemEventArgs payload, raised
 * when a new item is found.
 */
using Zaltavex.ExchangeMigratorLib.Items;

namespace Zaltavex.ExchangeMigratorJournal.Delegates
{
	public delegate void NewItemIsFoundEventHandler(object sender, ItemEventArgs e);
}
