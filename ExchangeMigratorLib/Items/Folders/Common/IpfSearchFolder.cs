using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Folders;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Zaltavex.ZaltavexUtils.Log;
using Microsoft.Exchange.WebServices.Data;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Common
{
	/// <summary>
	/// Slouži jako virtuální úložiště migrovaných mailů
	/// </summary>
	public class IpfSearchFolder : IpfMailFolder
	{
		/// <summary>
		/// Konstruktor
		/// </summary>
		/// <param name="masterObject">Nadřízený MasterObject</param>
		/// <param name="folder">Referenční složka</param>
		/// <param name="parent">Context</param>
		public IpfSearchFolder(MasterObjectBase masterObject, IFolder folder, IMigrator parent) : base(masterObject, folder, parent)
		{
		}

		/// <summary>
		/// Performs the actual folder migration in the specified migration context
		/// </summary>
		/// <param name="migratedObjectAddress">Target user account</param>
		/// <param name="items">Folder items</param>
		/// <param name="ctx">Migration context</param>
		protected override void MigrateItems(string migratedObjectAddress, Queue<IItem> items, MigrationContext ctx)
		{
		}
	}
}
