using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Common
{
	/// <summary>
	/// Object container for items from recovered items; all such items's parent stores one and the same IpfRemovedFolder instance
	/// </summary>
	public class IpfRemovedFolder : IpfGroupwareFolder
	{
		private readonly string m_folderId;
		public override string Fid
		{
			// The id comes from the constructor rather than from an EWS folder, because the base
			// is built without one.
			get { return m_folderId; }
		}
		/// <summary>
		/// Looked up in the journal on every read. An unknown folder gives an empty path, never
		/// null.
		/// </summary>
		public override string FullPath => JournalOperator.Instance.GetFolderPath(MasterObject.SourceAddress, m_folderId) ?? string.Empty;

		public IpfRemovedFolder(MasterObjectBase masterObject, string folderId, IMigrator migrator) : base(masterObject, null, migrator)
		{
			this.m_folderId = folderId;
		}
	}
}
