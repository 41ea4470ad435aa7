/*
 * States a process can report: idle, in progress, aborting or aborted.
 */
namespace Zaltavex.ExchangeMigratorLib.Enums
{
	public enum ProcessState
	{
		Idle = 0,
		InProgress = 1,
		Aborting = 2,
		Aborted = 3
	}
}
