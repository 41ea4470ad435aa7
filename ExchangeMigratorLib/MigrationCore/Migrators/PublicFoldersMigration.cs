/*
 * Migrates public folders by building a PublicFolders master object on top of the shared
 * FolderMigratorBase workflow, with the base's public-folders flag set. CreateItem must run before
 * Migrate, which runs the base migration first and then the public folders' own Migrate.
 */
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.MasterObjects;
using Zaltavex.ExchangeMigratorLib.MigrationCore.Migrators.Base;

namespace Zaltavex.ExchangeMigratorLib.MigrationCore.Migrators
{
	public class PublicFoldersMigration : FolderMigratorBase
	{
		protected MigratedPublicFolder m_migratedPublicFolder;

		#region Construcotr

		public PublicFoldersMigration(IService service, MigratedPublicFolder migratedPublicFolder) : base(service, migratedPublicFolder.SourceUsername)
		{
			m_isPublicFoldersMigration = true;
			m_migratedPublicFolder = migratedPublicFolder;
		}

		public override object CreateItem()
		{
			return CreateItem(null);
		}

		/// <summary>
		/// A null rootFolder, as passed by the parameterless overload, is handed to PublicFolders
		/// unchanged; the created object is also stored in m_migratedObject for Migrate.
		/// </summary>
		public object CreateItem(IFolder rootFolder)
		{
			return m_migratedObject = new PublicFolders(m_migratedPublicFolder, this, rootFolder, Service);
		}

		#endregion

		#region Public Methods

		public override void Migrate()
		{
			base.Migrate();
			(m_migratedObject as PublicFolders).Migrate();
		}

		#endregion
	}
}
