/*
 * Wraps an EWS FolderChange behind IFolderChange. InitCreate and InitUpdate store the change and
 * take its folder id. InitDelete keeps only the id, so Folder is then null and ChangeType reports
 * Delete.
 */
using System;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Interfaces;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
	class ExFolderChange : IFolderChange
	{
		public void InitDelete(string id)
		{
			m_folderChange = null;
			this.Id = id;
		}

		public void InitCreate(object change)
		{
			if (change is FolderChange)
			{
				m_folderChange = (FolderChange)change;
				this.Id = m_folderChange.FolderId.UniqueId;
			}
			else
			{ 
				// Any argument that is not an EWS FolderChange is rejected with an exception.
				throw new NotImplementedException("ExFolderChange requires EWS type FolderChange" );
			}
		}

		public void InitUpdate(object change)
		{
			this.InitCreate(change);
		}

		public string Id { get; private set; }
		public IFolder Folder
		{
			// A new ExFolder wrapper is built on every read, and it is null when the change
			// carries no folder.
			get { return ((null != m_folderChange && null != m_folderChange.Folder) ? new ExFolder(m_folderChange.Folder) : (IFolder)null); }
		}

		/// <summary>
		/// A delete stores no change object, so Delete is inferred from m_folderChange being null.
		/// </summary>
		public ChangeType ChangeType { get { return (null != m_folderChange ? m_folderChange.ChangeType : ChangeType.Delete); }  }


		private FolderChange m_folderChange;
	}
}
