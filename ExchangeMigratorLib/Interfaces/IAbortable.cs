/*
 * Contract for work that reports its ProcessState and can be told to abort.
 */
using Zaltavex.ExchangeMigratorLib.Enums;

namespace Zaltavex.ExchangeMigratorLib.Interfaces
{
	public interface IAbortable
	{
		ProcessState State { get; }
		void Abort();
	}
}
