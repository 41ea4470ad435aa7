/*
 * Declares a callback type that takes one message string and returns nothing, used to report
 * migration completion.
 */
namespace Zaltavex.ExchangeMigratorLib.Delegates
{
	public delegate void MigrationFinishedDelegate(string message);
}
