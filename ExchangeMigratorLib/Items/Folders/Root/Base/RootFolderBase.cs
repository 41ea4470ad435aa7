using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Root.Base
{
	/// <summary>
	/// Common for public and user root
	/// </summary>
	public abstract class RootFolderBase : IpfFolderBase
	{
		/// <summary>
		/// Hard coded identifier
		/// </summary>
		private readonly string m_folderId;

		/// <summary>
		/// Identifikátor souboru
		/// </summary>
		public override string Fid
		{
			// Fixed at construction and never changes afterwards.
			get { return m_folderId; }
		}

		/// <summary>
		/// Indicates whether the folder is root
		/// </summary>
		public override bool IsRootFolder
		{
			get { return true; }
		}

		/// <summary>
		/// Konstruktor
		/// </summary>
		/// <param name="masterObject"></param>
		/// <param name="folderId"></param>
		/// <param name="parent"></param>
		public RootFolderBase(MasterObjectBase masterObject, string folderId, IMigrator parent) : base(masterObject, null, parent)
		{
			// The base receives null as its second argument, so the source service is taken from
			// the parent migrator here; parent must not be null.
			m_sourceService = parent.Service;
			m_folderId = folderId;
		}
	}
}
