/*
 * Saves a migrated document to the groupware target and keeps its revision history in step with
 * the source. SaveItem first checks that the item is an IDocument, that the parent folder is a
 * groupware folder and that groupware access can be opened; each failed check logs, marks the item
 * Failed in the statistics and returns false. It then reads the journal's revision map, which
 * links source revision IDs to target revision IDs. If the target document already exists, target
 * revisions are deleted or edited to match the source. Next, source revisions not yet in the
 * journal are uploaded and snapshotted as target revisions. Finally, DoSaveItem writes the current
 * version.
 */
using System;
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Core;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    public class IpmDocument : IpmGroupwareItemBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IpmDocument"/> class.
        /// </summary>
        /// <param name="parentFolder">The parent folder.</param>
        /// <param name="item">The item.</param>
        /// <param name="oid">The oid.</param>
        public IpmDocument(IpfStoreableFolderBase parentFolder, IItem item, string oid)
            : base(parentFolder, item, oid, "IpmDocument")
        {
        }

        /// <summary>
        /// Loads the specified load - method to load item asynchronously. It allows UI to load items parallel.
        /// </summary>
        /// <param name="load">if set to <c>true</c> [load].</param>
        public override void Load(bool load)
        {
            // The factory wraps the loaded IDocument in a DocumentWrapper, which later supplies
            // the body for both the revision uploads and the final save.
            DoLoad<IDocument, DocumentWrapper>(load, (item) => new DocumentWrapper(item));
        }

        /// <summary>
        /// Saves the item.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public override bool SaveItem(MigrationContext context)
        {
            // The revision logic below needs IDocument members (HasRevisions, RevisionList,
            // FileName), so any other item type stops here.
            IDocument doc = m_item as IDocument;
            if (doc == null)
            {
                m_log.WriteLog(LogLevel.error, "Unable to save document. Item is of different type");
                MasterObjectStatistics.SetItemStatus(ParentFolder.Fid, m_item.Id, Statistics.StatusType.Failed, "Invalid item type");

                return(false);
            }

            // Only a groupware folder provides GetGroupwareAccess and the GwFid that is used for
            // every target call.
            IpfGroupwareFolder folder = ParentFolder as IpfGroupwareFolder;
            if (folder == null)
            {
                m_log.WriteLog(LogLevel.error, "Unable to save document. Parent folder is not groupware folder");
                MasterObjectStatistics.SetItemStatus(ParentFolder.Fid, m_item.Id, Statistics.StatusType.Failed, "Parent folder is not groupware folder");

                return (false);
            }

            string errorString;
            // When access fails, errorString is both logged and stored as the item's failure
            // reason.
            ZaltaVexGroupware iwGroupware = folder.GetGroupwareAccess(context, out errorString);
            if (iwGroupware == null)
            {
                m_log.WriteLog(LogLevel.error, "Unable to save document. GroupWare access to target ZaltaVex not initialized: "+errorString);
                MasterObjectStatistics.SetItemStatus(ParentFolder.Fid, m_item.Id, Statistics.StatusType.Failed, errorString);

                return (false);
            }

            // Keys are source revision IDs and values are target revision IDs, as written by
            // AddRevision at the end of each revision upload.
            Dictionary<string, string> revisionMap = JournalOperator.Instance.GetRevisionMap(folder.Fid, m_item.Id);

            //Check if we need to remove some revisions from target
            if (!string.IsNullOrEmpty(m_oid))
            {
                // The map is inverted to target→source so that revisions listed by the target can
                // be traced back. Entries without a target ID are skipped because they cannot be
                // matched.
                Dictionary<string, string> dstRevIdMap = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> item in revisionMap)
                {
                    if (string.IsNullOrEmpty(item.Value))
                    {
                        m_log.WriteLog(LogLevel.warning, "Revision map doesn't contain target revID for source revID=" + item.Key + ". Cannot update/remove revision from target");
                        continue;
                    }

                    dstRevIdMap.Add(item.Value, item.Key);
                    m_log.WriteLog(LogLevel.trace, "Have target revID=" + item.Value + " for source revID=" + item.Key);
                }
                // With no mapped target IDs, no target revision could match, so the remote listing
                // is skipped and the loop below does nothing.
                List<Dictionary<string, string>> targetRevisionsInfo = (dstRevIdMap.Count > 0) ? iwGroupware.GetItemRevisionList(folder.GwFid, m_oid, true) : new List<Dictionary<string, string>>();
                foreach(Dictionary<string, string> dstRevInfo in targetRevisionsInfo)
                {
                    if (!dstRevInfo.ContainsKey("RevID"))
                    {
                        m_log.WriteLog(LogLevel.error, "Skipping target revision. It doesn't contain RevID");
                        continue;
                    }

                    string dstRevId = dstRevInfo["RevID"];
                    // A target revision that has no journal entry is left untouched; only
                    // revisions this migration recorded are deleted or edited.
                    string srcRevId = dstRevIdMap.ContainsKey(dstRevId) ? dstRevIdMap[dstRevId] : string.Empty;
                    //Check if revision exists on source system
                    if (string.IsNullOrEmpty(srcRevId))
                    {
                        m_log.WriteLog(LogLevel.trace, "Revision with dstID=" + dstRevId + " not found on source will be ignored for migration.");
                        continue;
                    }

                    // The revision is mapped but gone from the source, so it is removed from the
                    // target. A failed delete is only logged, and the migration continues.
                    if (!doc.HasRevisions || !doc.RevisionList.Exists(version => version.RevID.Equals(srcRevId)))
                    {
                        m_log.WriteLog(LogLevel.trace, "Revision with srcID=" + srcRevId + " was removed from source, but exists in target as revision dstID=" + dstRevId + ". Going to remove it from target");
                        if (!iwGroupware.DeleteItemRevision(folder.GwFid, m_oid, dstRevId))
                        {
                            m_log.WriteLog(LogLevel.error, "Failed to remove document revision from target. Fid=" + folder.GwFid + ", uid=" + m_oid + ", revId=" + dstRevId + ". Nevermind, document migration can continue");
                        }

                        continue;
                    }

                        // CheckUpdate compares the source revision with the target's revision
                        // info. An empty result means nothing differs, and no edit call is made.
                        IRevision srcVersion = doc.RevisionList.Find(version => version.RevID.Equals(srcRevId));
                        string updateParams = srcVersion.CheckUpdate(dstRevInfo);
                    if(!string.IsNullOrEmpty(updateParams))
                        {
                            if (!iwGroupware.EditItemRevision(folder.GwFid, m_oid, dstRevId, updateParams))
                            {
                                m_log.WriteLog(LogLevel.error, "Failed to update document revision from target. Fid=" + folder.GwFid + ", uid=" + m_oid + ", revId=" + dstRevId + ", params=" + updateParams + ". Nevermind, document migration can continue");
                            }
                        }
                }
            }

            // Documents without source revisions skip straight to the final save of the current
            // version.
            if (doc.HasRevisions)
            {
                //Create current version of document revision
                if (!string.IsNullOrEmpty(m_oid))
                {
                    // The uploads below overwrite the existing target document. Its current
                    // content is first kept as a revision, and if that fails the method stops so
                    // the content is not lost.
                    bool currentVersionPreserved = iwGroupware.RevisionExistsForCurrentVersion(folder.GwFid, m_oid);
                    if (!currentVersionPreserved)
                    {
                        //Create new current revision
                        string revisionParams = "RevComment=Document version preserved as this revision by "+ ProductUtils.GetProductName() + "&RevEmail=" + folder.MasterObject.TargetAddress;
                        if (string.IsNullOrEmpty(iwGroupware.CreateRevision(folder.GwFid, m_oid, revisionParams)))
                        {
                            m_log.WriteLog(LogLevel.error, "Failed to create revision of curent document version on target system. In order to prevent loose of user's data skipping the rest of document migration");
                            MasterObjectStatistics.SetItemStatus(ParentFolder.Fid, m_item.Id, Statistics.StatusType.Failed, "Failed to create revision for actual document version");

                            return false;
                        }

                        m_log.WriteLog(LogLevel.trace, "Actual document version preserved as new revisionon target system");
                    }
                }

                //Update revisions
                foreach (IRevision version in doc.RevisionList)
                {
                    // Revisions already in the journal were migrated on an earlier run and are not
                    // uploaded again.
                    if (!revisionMap.ContainsKey(version.RevID))
                    {
                        string contentData = DocumentWrapper.GetItemBody((IDownloadedDocumentVersion)version);
                        // Uploading the revision's content makes it the document's current
                        // version; CreateRevision then snapshots it. m_oid is reassigned, so the
                        // first upload of a new document sets the OID for later ones. For example,
                        // with unmapped revisions A and B and an empty m_oid: A creates the
                        // document, is snapshotted as rA and journaled A→rA; B then overwrites the
                        // same OID and becomes rB.
                        m_oid = iwGroupware.AddVCalendar(folder.GwFid, contentData, m_oid, ";EvnLocation=" + ((IDownloadedDocumentVersion)version).FileName);
                        if (string.IsNullOrEmpty(m_oid))
                        {
                            m_log.WriteLog(LogLevel.error, "Failed to save new document version for source revID=" + version.RevID + ". The rest of document migration skipped");
                            MasterObjectStatistics.SetItemStatus(ParentFolder.Fid, m_item.Id, Statistics.StatusType.Failed, "Failed to create new document version");

                            return false;
                        }

                        // The source timestamp, comment and author e-mail are carried onto the
                        // target revision as &-joined parameters.
                        string revParams = "RevTimeStamp=" + version.RevTimeStamp + "&RevComment=" + version.RevComment + "&RevEmail=" + version.RevEmail;
                        string dstRevId = iwGroupware.CreateRevision(folder.GwFid, m_oid, revParams);
                        if (string.IsNullOrEmpty(dstRevId))
                        {
                            m_log.WriteLog(LogLevel.error, "Failed to create target revision for document OID=" + m_oid + " and source revID=" + version.RevID + ". The rest of document migration skipped");
                            MasterObjectStatistics.SetItemStatus(ParentFolder.Fid, m_item.Id, Statistics.StatusType.Failed, "Failed to create revision for actual document version");

                            return false;
                        }

                        // Recording the pair lets the next run skip this revision and lets the
                        // reconciliation above find it.
                        Zaltavex.ExchangeMigratorJournal.Core.JournalOperator.Instance.AddRevision(folder.Fid, m_item.Id, version.RevID, dstRevId);
                    }
                }
            }

            //Set actual version data
            return DoSaveItem<DocumentWrapper>(context, (ZaltaVexGroupware groupwareCom, string itemBody, string fid) =>
            {
                // The final save writes the source's current version over the last uploaded
                // revision, passing the document's file name as the location parameter.
                string paramList = ";EvnLocation=" + doc.FileName;
                m_oid = groupwareCom.AddVCalendar(fid, itemBody, m_oid, paramList);
                return;
            }, "document.ics", null);
        }
    }
}
