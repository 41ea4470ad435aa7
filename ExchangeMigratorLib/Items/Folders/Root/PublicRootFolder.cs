using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Root.Base;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Root
{
	/// <summary>
	/// Public folders root
	/// </summary>
	public class PublicRootFolder : RootFolderBase
	{
		private readonly bool m_sourceFolderGiven;

		/// <summary>
		/// Konstruktor
		/// </summary>
		/// <param name="parentObject">Master Object</param>
		/// <param name="parent">Migrator providing the source Exchange service</param>
		/// <param name="folder">(optional) If specified, use as a source (overrides default root folder)</param>
		public PublicRootFolder(MasterObjectBase parentObject, IMigrator parent, IFolder folder) :
			base(parentObject, parent.Service.GetFolderId(Microsoft.Exchange.WebServices.Data.WellKnownFolderName.PublicFoldersRoot), parent)
		{
			// parent must not be null, because its Service resolves the public folders root before
			// this body runs. Explore reads this flag to skip the default hierarchy walk.
			m_sourceFolderGiven = folder != null;
			if (folder != null)
			{
				var actions = new List<System.Action>();
				try
				{
					EnqueueNewFolder(folder, actions);
				}
				finally
				{
					// The actions collected by EnqueueNewFolder run in finally, so those already
					// queued still run if enqueuing throws.
					foreach (var action in actions)
					{
						action();
					}
				}
			}
		}

		/// <summary>
		/// A given source folder overrides the default root: the hierarchy of the impersonated mailbox is not explored
		/// </summary>
		public override void Explore()
		{
			if (!m_sourceFolderGiven)
			{
				base.Explore();
			}
		}
	}
}
