/*
 * Declares a callback type that takes one message string and returns nothing, used to report
 * migration jobs.
 */
namespace Zaltavex.ExchangeMigratorLib.Delegates
{
	public delegate void MigrationJobDelegate(string message);
}
