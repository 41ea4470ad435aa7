/*
 * A single shared object creates the six default folders (calendar, contacts, journal, notes,
 * tasks and mail) and maps each folder class to its instance. Initialize stores the context and
 * its credentials, saves each folder to the temp directory, and registers only the folders that
 * saved. Non-null credentials are what mark the object as initialized. If any save fails, the
 * credentials are cleared so a later Initialize starts over, and GetDefaultFolder reads the map
 * built there.
 */
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Enums;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Common;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using System;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorLib.MigrationCore.Singletons
{
    public class DefaultFolders : MasterObjectBase
    {
        /// <summary>
        /// This field also serves as the initialized flag: it stays non-null only after an
        /// Initialize in which every folder saved.
        /// </summary>
        LoginCredentials m_credentials = null;
        MigrationContext m_migrationContext = null;
        /// <summary>
        /// Each key is a folder class, and a class is present only if its folder saved during the
        /// last Initialize.
        /// </summary>
        Dictionary<Type, IpfFolderBase> m_folders = new Dictionary<Type, IpfFolderBase>();

        /// <summary>
        /// The constructor is private, so Instance is the only way to obtain the object.
        /// </summary>
        private DefaultFolders()
        {
        }

        public static DefaultFolders Instance
        {
            get
            {
                // The runtime creates the nested class's static field once, so every call returns
                // the same object.
                return Nested.instance;
            }
        }

        /// <summary>
        /// Is connection initialized and defaults folders created?
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                lock (Locker)
                {
                    return (this.m_credentials != null);
                }
            }
        }

        public IpfFolderBase GetDefaultFolder(Type itemType)
        {
             // The indexer throws KeyNotFoundException for a type that was never registered, such
             // as a folder whose save failed or any folder before Initialize.
             return this.m_folders[itemType];
        }

        public bool Initialize(MigrationContext context)
        {
            bool res = true;
            bool saved;
            // When already initialized, the method returns true without touching the folders or
            // the stored context.
            if (!IsInitialized)
            {
                // Clearing first drops folders kept from an earlier failed attempt, so the Add
                // calls below cannot hit duplicate keys.
                m_folders.Clear();
                this.m_credentials = context.Credentials;
                // The context must be stored before any SaveFolder call, because SaveFolder passes
                // m_migrationContext to each folder.
                this.m_migrationContext = context;
                IpfCalendarFolder calendarFolder = new IpfCalendarFolder(this, "DefaultCalendar")
                {
                    ParentObject = this
                };
                // The first result is assigned directly and later ones are ANDed in, so a single
                // failure makes res false while the remaining folders are still attempted. For
                // example, if only contacts fails, res is false but calendar and the four folders
                // after contacts stay registered.
                res = SaveFolder(calendarFolder);
                if (res)
                {
                    m_folders.Add(typeof(IpfCalendarFolder), calendarFolder);
                }

                IpfContactsFolder contactFolder = new IpfContactsFolder(this, "DefaultContacts")
                {
                    ParentObject = this
                };
                saved = SaveFolder(contactFolder);
                res &= saved;
                if (saved)
                {
                    m_folders.Add(typeof(IpfContactsFolder), contactFolder);
                }

                IpfJournalFolder journalFolder = new IpfJournalFolder(this, "DefaultJournal")
                {
                    ParentObject = this
                };
                saved = SaveFolder(journalFolder);
                res &= saved;
                if (saved)
                {
                    m_folders.Add(typeof(IpfJournalFolder), journalFolder);
                }

                IpfNotesFolder noteFolder = new IpfNotesFolder(this, "DefaultNotes")
                {
                    ParentObject = this
                };
                saved = SaveFolder(noteFolder);
                res &= saved;
                if (saved)
                {
                    m_folders.Add(typeof(IpfNotesFolder), noteFolder);
                }

                IpfTasksFolder taskFolder = new IpfTasksFolder(this, "DefaultTasks")
                {
                    ParentObject = this
                };
                saved = SaveFolder(taskFolder);
                res &= saved;
                if (saved)
                {
                    m_folders.Add(typeof(IpfTasksFolder), taskFolder);
                }

                IpfMailFolder mailFolder = new IpfMailFolder(this, "DefaultMail")
                {
                    ParentObject = this
                };
                saved = SaveFolder(mailFolder);
                res &= saved;
                if (saved)
                {
                    m_folders.Add(typeof(IpfMailFolder), mailFolder);
                }

                // Clearing the credentials keeps IsInitialized false, so the next Initialize
                // retries all six folders from an empty map.
                if (!res)
                {
                    this.m_credentials = null;
                }
            }

            return res;
        }

        /// <summary>
        /// Each folder is saved under the system temp path. A folder that does not implement
        /// IStoreableObject counts as a failed save.
        /// </summary>
        private bool SaveFolder(IpfFolderBase folder)
        {
            bool result = false;
            IStoreableObject storeableFolder;
            if ((storeableFolder = folder as IStoreableObject) != null)
            {
                result = storeableFolder.SaveItem(System.IO.Path.GetTempPath(), m_migrationContext);
            }
            return result;
        }

        /// <summary>
        /// This class only holds the single instance behind Instance.
        /// </summary>
        private class Nested
        {
            static internal readonly DefaultFolders instance = new DefaultFolders();
        }
    }
}
