using System.IO;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorDefs.Items;

namespace Zaltavex.ExchangeMigratorLib.Interfaces
{
	/// <summary>
	/// SaveItem reports success as a bool, so callers must check the result.
	/// </summary>
	public interface IStoreableObject
	{
		/// <summary>
		/// Saves object to the specified location
		/// </summary>
		/// <param name="path">Path to the item folder</param>
		/// <param name="context">Parameters of exchange to zaltavex migration</param>
		bool SaveItem(string path, MigrationContext context);
	}
}
