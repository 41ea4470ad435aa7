/*
 * Wraps one groupware document, given as a property dictionary, as a migratable item that also
 * carries a list of earlier revisions. DownloadInfo has to run first. It merges the item info into
 * the dictionary, adds file path, name, size and ticket URL properties to the current version and
 * to each revision, and builds the revision list. DownloadContents then fetches the bytes of every
 * revision and then of the current version. It tries four transports in turn and stores each
 * result as a Base64 CONTENT property in the same dictionary. GetSyncState hashes all these values
 * so that changes can be detected.
 */
using System;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using System.Diagnostics;
using Zaltavex.ExchangeMigratorJournal.Settings;
using System.Net.Http;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorLib.HTTP;
using System.Text;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Com;
using System.Collections.Generic;
using RcpClientWrapperImport;
using LogLevel = Zaltavex.ZaltavexUtils.Log.LogLevel;
using Zaltavex.ZaltavexUtils.Log;
using System.IO;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using System.Security.Cryptography;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex
{
    public class ZaltaVexDocument : IDocument, IItem, IDownloadedDocumentVersion
    {
        /// <summary>
        /// Maps a revision's RevHash to the RevID whose content was downloaded first. A later
        /// revision with the same hash copies that content instead of downloading it again. Entries
        /// last for the lifetime of the document.
        /// </summary>
        private Dictionary<string, string> m_revHashToRevId = new Dictionary<string, string>();

        /// <summary>
        /// Keys this class writes into property dictionaries. FILE_SIZE holds a byte count, or "-1"
        /// when no size is known, and CONTENT holds the downloaded bytes in Base64.
        /// </summary>
        private static readonly string FILE_SIZE_PROP = "FILE_SIZE";
        private static readonly string FILE_NAME_PROP = "FILE_NAME";
        private static readonly string FILE_PATH_PROP = "FILE_PATH";
        private static readonly string FILE_URL_PROP = "FILE_URL";
        private static readonly string CONTENT_PROP = "CONTENT";

        /// <summary>
        /// A revision is held as its RevID plus its property dictionary. That dictionary is the
        /// same object that AddCustomProperties and DownloadContents later write into, so
        /// properties added after construction show through Properties.
        /// </summary>
        private class DocumentRevision : IRevision, IDownloadedDocumentVersion {
            private KeyValuePair<string, Dictionary<string, string>> m_revision;
            private Helper m_log = new Helper("DocumentRevision");
        
            public DocumentRevision(KeyValuePair<string, Dictionary<string, string>> revision) {
                m_revision = revision;
            }
        
            public string FileName {
                // The indexer throws KeyNotFoundException until AddCustomProperties has added
                // FILE_NAME.
                get { return m_revision.Value[FILE_NAME_PROP]; }
            }
        
            public ulong ContentSize {
                get {
                    // minus one: the groupware reported no size
                    long size = Convert.ToInt64(m_revision.Value[FILE_SIZE_PROP]);
                    // For example, "-1" gives 0 and "2048" gives 2048. Text that is missing or not
                    // numeric throws.
                    return (size < 0) ? 0 : (ulong)size;
                }
            }
        
            public string Base64EncodedContent {
                get { return m_revision.Value[CONTENT_PROP]; }
            }
        
            public Dictionary<string, string> Properties {
                get { return m_revision.Value; }
            }
        
            public string RevID {
                get { return m_revision.Key; }
            }
        
            public string RevComment {
                // These optional revision keys default to an empty string when absent.
                get { return (m_revision.Value.ContainsKey("RevComment")) ? m_revision.Value["RevComment"] : ""; }
            }
        
            public string RevEmail {
                get { return (m_revision.Value.ContainsKey("RevEmail")) ? m_revision.Value["RevEmail"] : ""; }
            }
        
            public string RevTimeStamp {
                get { return (m_revision.Value.ContainsKey("RevTimeStamp")) ? m_revision.Value["RevTimeStamp"] : ""; }
            }
            
            /// <summary>
            /// Builds "key=value&amp;key=value" from every property except RevID and RevHash and
            /// returns it when anything differs from the target, otherwise an empty string. A count
            /// mismatch alone forces an update, and the counts include RevID and RevHash. Example:
            /// source {RevID=5, RevComment=a, FILE_NAME=x} against target {RevID=9, RevComment=b,
            /// FILE_NAME=x} returns "RevComment=a&amp;FILE_NAME=x". Both dictionaries must hold
            /// RevID for the log line.
            /// </summary>
            public string CheckUpdate(Dictionary<string, string> targetRevision) {
                string updatedRevision = String.Empty;
                bool updateRequired = !(m_revision.Value.Count == targetRevision.Count);
                foreach (KeyValuePair<string, string> pair in m_revision.Value) {
                    if (pair.Key.Equals("RevID") || pair.Key.Equals("RevHash")) { continue; }
                    // The separator goes only between entries, so the string has no leading or
                    // trailing "&".
                    if (!String.IsNullOrEmpty(updatedRevision)) { updatedRevision += "&"; }
                    updatedRevision += pair.Key + "=" + pair.Value;
                    if (!targetRevision.ContainsKey(pair.Key) || !targetRevision[pair.Key].Equals(pair.Value)) {
                        updateRequired = true;
                    }
                }
                if (updateRequired) {
                    m_log.WriteLog(LogLevel.WARNING, "Revision (" + m_revision.Value["RevID"] + " => " +
                        targetRevision["RevID"] + ") will be updated to " + updatedRevision);
                    return updatedRevision;
                } else {
                    m_log.WriteLog(LogLevel.DEBUG, "Revision (" + m_revision.Value["RevID"] + " => " +
                        targetRevision["RevID"] + ") didn't change");
                }
                return String.Empty;
            }
        }
       
        /// <summary>
        /// Set in DownloadInfo's finally block, so it becomes true even when the download fails,
        /// and later calls return at once.
        /// </summary>
        public bool InfoDownloaded { get; private set; }

        /// <summary>
        /// The caller's dictionary is stored by reference, so properties added here are visible to
        /// whoever passed it in.
        /// </summary>
        private Dictionary<string, string> m_propertyList;
        /// <summary>
        /// Stays null until DownloadInfo runs, and stays null if the groupware returns no list. A
        /// list left empty because every entry was skipped still makes HasRevisions true.
        /// </summary>
        private List<IRevision> m_itemRevisionList;

        public string FileName {
            // Reads EvnLocation, not FILE_NAME. GetPropertyValue throws when the key is absent.
            get { return GetPropertyValue("EvnLocation"); }
        }

        public ulong ContentSize {
            // Convert.ToUInt64 throws on negative or non-numeric text.
            get { return Convert.ToUInt64(GetPropertyValue("EvnComplete")); }
        }

        public string Base64EncodedContent {
            get { return GetPropertyValue(CONTENT_PROP); }
        }

        public string Id {
            get { return GetPropertyValue("EVN_ID"); }
        }

        public string Subject {
            get { return GetPropertyValue("EvnTitle"); }
        }

        public string ItemClass {
            get { return "IPM.Document"; }
        }

        public MimeContent MimeContent {
            get { return null; }
        }

        public DateTime? DateTimeCreated {
            // The stored value is read as a Windows file time and returned in UTC.
            get { return DateTime.FromFileTimeUtc(Convert.ToInt64(GetPropertyValue("Evn_Created"))); }
        }

        public bool IsDraft {
            get { return false; }
        }

        public bool IsResend
        {
            get { return false; }
        }

        public long BodySize
        {
            // Reuses ContentSize, so it throws in the same cases.
            get { return (long)ContentSize; }
        }

        public long TotalSize
        {
            // Adds the current version's FILE_SIZE to each revision's ContentSize. Example:
            // FILE_SIZE "1000" with revision sizes "400" and "-1" gives 1000 + 400 + 0 = 1400.
            // Without FILE_SIZE the current version counts as 0.
            get {
                long size = 0;
                // Size of current version
                if (m_propertyList.ContainsKey(FILE_SIZE_PROP) && !Int64.TryParse(m_propertyList[FILE_SIZE_PROP], out size)) {
                    m_log.WriteLog(LogLevel.ERROR, FILE_SIZE_PROP + " has invalid value: '" + m_propertyList[FILE_SIZE_PROP] + "'. Defaulting to zero");
                    size = 0;
                }
                // Revisions
                if (m_itemRevisionList != null)
                {
                    // Every element is a DocumentRevision, which implements
                    // IDownloadedDocumentVersion. A revision without FILE_SIZE makes its
                    // ContentSize throw.
                    foreach (IDownloadedDocumentVersion rev in m_itemRevisionList)
                    {
                        size += (long)rev.ContentSize;
                    }
                }
                return size;
            }
        }

        public bool HasAttachments
        {
            get { return false; }
        }

        public IAttachmentCollection Attachments
        {
            get { return null; }
        }

        public IService Service { get; }

        public bool HasRevisions {
            get { return m_itemRevisionList != null; }
        }

        public List<IRevision> RevisionList {
            get { return m_itemRevisionList; }
        }

        private Helper m_log = new Helper("ZaltaVexDocument");
        private ZaltaVexGroupware m_gw;
        private string m_fid;
        private string m_gid;
        private IRcpClientWrapper8 m_rcpClient;
        /// <summary>
        /// Relative ticket URLs from FILE_URL are resolved against this client's base address.
        /// </summary>
        private HttpClient m_httpClient;

        public ZaltaVexDocument(IService service, IRcpClientWrapper8 rcpClient, ZaltaVexGroupware gw, string gid, string fid, Dictionary<string, string> propertyList) {
            m_rcpClient = rcpClient;
            m_gw = gw;
            m_gid = gid;
            m_fid = fid;
            m_propertyList = propertyList;
            Service = service;

            LoginCredentials credentials = MigratorSettings.Instance.GetZaltaVexSourceLoginCredentials();
            string httpPort = (credentials.HttpPort == 443) ? "" : $":{credentials.HttpPort}";
            string tls = credentials.HttpUseTls ? "s" : "";
            m_httpClient = new HttpClient { BaseAddress = new Uri("http" + tls + "://" + credentials.Hostname + httpPort + "/") };
        }

        /// <summary>
        /// Revisions are handled in list order, so the first revision with a given hash is
        /// downloaded and later ones copy its CONTENT string. Failures are only logged, and a
        /// failed revision keeps no CONTENT.
        /// </summary>
        public void DownloadContents()
        {
            if (m_itemRevisionList != null) {
                // The cast holds because ProcessItemList puts only DocumentRevision objects into
                // the list.
                foreach (DocumentRevision revision in m_itemRevisionList) {
                    if (revision.Properties.ContainsKey("RevHash") && m_revHashToRevId.ContainsKey(revision.Properties["RevHash"])) {
                        // If we already downloaded this version (new version/change in EDS, but not text), just reuse the existing content
                        m_log.WriteLog(LogLevel.TRACE, "Skipping revision revId=" + revision.RevID + " download. Same content was already downloaded for revision " + m_revHashToRevId[revision.Properties["RevHash"]]);
                        // The map records only revisions whose download succeeded, so the revision
                        // found here already has CONTENT.
                        string revId = m_revHashToRevId[revision.Properties["RevHash"]];
                        AddProperty(revision.Properties, CONTENT_PROP, ((DocumentRevision)m_itemRevisionList.Find(rev => rev.RevID.Equals(revId))).Base64EncodedContent);
                    }
                    else {
                        if (DownloadFile(revision.Properties)) {
                            if (revision.Properties.ContainsKey("RevHash")) {
                                // Recorded only after success. Dictionary.Add cannot meet a
                                // duplicate here because the branch above catches known hashes.
                                m_revHashToRevId.Add(revision.Properties["RevHash"], revision.RevID);
                            }
                        }
                        else {
                            m_log.WriteLog(LogLevel.ERROR, "Cannot download revision body for revId=" + revision.RevID);                        
                        }
                    }
                }
            }
            // The current version comes last and writes CONTENT into m_propertyList. Without
            // DownloadInfo its file keys are missing, so all four methods fail.
            if (!DownloadFile(m_propertyList)) {
                m_log.WriteLog(LogLevel.ERROR, "Unable to download current document version for evnId=" + Id);                        
            }
        }

        /// <summary>
        /// Runs at most once. It merges the item info (existing values win), requires EvnLocation,
        /// and adds file properties to the current version using EvnComplete as the size. It then
        /// fetches and wraps the revisions and adds file properties to each one. Revisions get the
        /// current EvnLocation as a fallback name and no size, so their size comes from the
        /// attachment list.
        /// </summary>
        public void DownloadInfo() {
            if (InfoDownloaded) { return; }
            try {
                // A missing EVN_ID throws out of the method, but the finally block still marks the
                // info as downloaded.
                string itemId = m_propertyList["EVN_ID"];
                m_log.WriteLog(LogLevel.DEBUG, "Downloading item info for item ID=" + itemId);
                Dictionary<string, string> info = m_gw.GetItemInfo(m_fid, itemId);
                if (info == null) {
                    m_log.WriteLog(LogLevel.ERROR, "Failed to download document information for ID=" + itemId);
                    return;
                }
                UpdateItemWithInfo(m_propertyList, info);
                if (!m_propertyList.ContainsKey("EvnLocation") || string.IsNullOrEmpty(m_propertyList["EvnLocation"])) {
                    m_log.WriteLog(LogLevel.ERROR, "Item info doesn't contain EvnLocation property. Document cannot be downloaded");
                    return;
                }
                // EvnComplete must exist. An empty value makes AddCustomProperties look the size
                // up in the attachment list.
                AddCustomProperties(m_propertyList, itemId, null, m_propertyList["EvnLocation"], m_propertyList["EvnComplete"]);
                m_log.WriteLog(LogLevel.DEBUG, "Downloading revision list for item ID=" + itemId);
                List<Dictionary<string, string>> itemRevisionList = m_gw.GetItemRevisionList(m_fid, itemId, true);
                m_itemRevisionList = null;
                ProcessItemList(itemRevisionList, ref m_itemRevisionList, "RevID");
                if (m_itemRevisionList != null) {
                    foreach (DocumentRevision revision in m_itemRevisionList) {
                        AddCustomProperties(revision.Properties, itemId, revision.RevID, m_propertyList["EvnLocation"]);
                    }
                }
                // A null list is reported as zero revisions.
                int revisionCount = (m_itemRevisionList == null) ? 0 : m_itemRevisionList.Count;
                m_log.WriteLog(LogLevel.DEBUG, $"Item with ID={itemId} has {revisionCount} revisions");
            } finally {
                InfoDownloaded = true;
            }
        }

        /// <summary>
        /// Concatenates every property value, first of the current version and then of each
        /// revision, in dictionary enumeration order with no separators. It hashes the result with
        /// SHA-256. The state includes CONTENT, so it changes once DownloadContents has run.
        /// </summary>
        public string GetSyncState() {
            string syncState = string.Empty;
            foreach (var property in m_propertyList) {
                syncState += property.Value;
            }
            if (m_itemRevisionList != null) {
                foreach (DocumentRevision revision in m_itemRevisionList) {
                    foreach (var property in revision.Properties) {
                        syncState += property.Value;
                    }
                }
            }
            SHA256 sha256Hash = SHA256.Create();
            // BitConverter gives uppercase hex pairs joined by '-', which become ':'. The 32-byte
            // digest thus becomes 64 hex digits plus 31 colons, 95 characters in all.
            syncState = BitConverter.ToString(sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(syncState))).Replace('-', ':');
            m_log.WriteLog(LogLevel.DEBUG, "Item with ID=" + Id + " sync state = " + syncState);
            return syncState;
        }

        /// <summary>
        /// Example: {A=1, B=2} gives "A=1;B=2;", with a trailing semicolon. An empty dictionary
        /// gives an empty string.
        /// </summary>
        public static string DictionaryToString(Dictionary<string, string> dict) {
            string result = string.Empty;
            foreach(KeyValuePair<string, string> pair in dict) {
                result += pair.Key + "=" + pair.Value + ";";
            }
            return result;
        }

        /// <summary>
        /// Tries the groupware API, then WebDAV, then RCP, then SCP. The first method that does not
        /// throw wins, and each one writes CONTENT itself. A size mismatch throws in CheckSize
        /// before AddProperty, so the next method is tried and no partial content is kept. Returns
        /// false only when all four throw.
        /// </summary>
        private bool DownloadFile(Dictionary<string, string> filePropertyList) {
            try {
                DownloadFileUsingGwApi(filePropertyList);
                return true;
            } catch (Exception ex) {
                m_log.WriteLog(LogLevel.ERROR, "GroupWare API download failed: " + ex.Message);
            }
            try {
                DownloadFileUsingWebDav(filePropertyList);
                return true;
            } catch (Exception ex) {
                m_log.WriteLog(LogLevel.ERROR, "WebDAV ticket download failed. Error: " + ex.Message);
                // Ignore exception, we can pass to another download mode below
            }
            try {
                DownloadFileUsingRcp(filePropertyList);
                return true;
            } catch (Exception ex) {
                m_log.WriteLog(LogLevel.ERROR, "RCP download failed: " + ex.Message);
                // Ignore exception, we can pass to another download mode below
            }
            try {
                DownloadFileUsingScp(filePropertyList);
                return true;
            } catch (Exception ex) {
                m_log.WriteLog(LogLevel.ERROR, "SCP download failed: " + ex.Message);
                // Ignore exception, we can pass to another download mode below
            }
            return false;
        }

        private void DownloadFileUsingGwApi(Dictionary<string, string> filePropertyList) {
            // The current version passes an empty RevID. The returned text is encoded to UTF-8 and
            // then to Base64.
            string content = m_gw.GetAttachment(m_gid, filePropertyList[FILE_NAME_PROP], filePropertyList.ContainsKey("RevID") ? filePropertyList["RevID"] : "", "");
            CheckSize(filePropertyList, () => content.Length, "GroupWare API");
            m_log.WriteLog(LogLevel.DEBUG, $"Downloaded file with size={content.Length}B");
            AddProperty(filePropertyList, CONTENT_PROP, Convert.ToBase64String(Encoding.UTF8.GetBytes(content)));
        }

        private void DownloadFileUsingWebDav(Dictionary<string, string> filePropertyList) {
            m_log.WriteLog(LogLevel.DEBUG, "Going to download file using WebDAV ticket");
            var handler = new HttpRequestResponseHandler(m_httpClient);
            // FILE_URL is the ticket URL stored by AddCustomProperties. When it is missing the
            // indexer throws, and DownloadFile moves on to RCP.
            HttpRequestMessage request = handler.InitRequest("application/octet-stream", null, null,
                                                             filePropertyList[FILE_URL_PROP]);
            byte[] data = handler.ProcessRequestAndGetResponse(request, content => content.ReadAsByteArrayAsync());
            CheckSize(filePropertyList, () => data.Length, "WebDAV");
            m_log.WriteLog(LogLevel.DEBUG, $"Downloaded file with size={data.Length}B");
            // Raw response bytes are encoded straight to Base64, with no text conversion.
            AddProperty(filePropertyList, CONTENT_PROP, Convert.ToBase64String(data));
        }
        
        private void DownloadFileUsingRcp(Dictionary<string, string> filePropertyList) {
            m_log.WriteLog(LogLevel.DEBUG, "Going to download file using RCP protocol");
            // Both the client and the path and name keys are required, and each missing piece
            // throws so that SCP is tried next.
            if (m_rcpClient == null) { throw new Exception("RCP connection is not established"); }
            if (!filePropertyList.ContainsKey(FILE_PATH_PROP) || !filePropertyList.ContainsKey(FILE_NAME_PROP)) {
                throw new Exception("File name or path property not set. Cannot use RCP");
            }
            string path = RcpUtils.SlashSource(Path.Combine(filePropertyList[FILE_PATH_PROP], filePropertyList[FILE_NAME_PROP]));
            string content = string.Empty;
            // ReadFileContent fills content by reference. A false return or a null result both
            // count as failure.
            if (!m_rcpClient.ReadFileContent(path, ref content)) {
                throw new Exception("Failed to download file");
            }
            if (content == null) {
                throw new Exception("RCP client returned success status, but didn't provide file content");
            }
            CheckSize(filePropertyList, () => content.Length, "RCP");
            m_log.WriteLog(LogLevel.TRACE, $"File with size {content.Length} downloaded using RCP");
            AddProperty(filePropertyList, CONTENT_PROP, Convert.ToBase64String(Encoding.UTF8.GetBytes(content)));
        }
        
        /// <summary>
        /// Copies the remote file into a fresh temporary file with an external process: scp on
        /// Unix, pscp elsewhere. The source is the configured location, a colon and the path.
        /// </summary>
        private void DownloadFileUsingScp(Dictionary<string, string> filePropertyList) {
            m_log.WriteLog(LogLevel.DEBUG, "Going to download file using SCP");
            if (!filePropertyList.ContainsKey(FILE_PATH_PROP) || !filePropertyList.ContainsKey(FILE_NAME_PROP)) {
                throw new Exception("File name or path property not set. Cannot use SCP");
            }
            string path = RcpUtils.SlashSource(Path.Combine(filePropertyList[FILE_PATH_PROP], filePropertyList[FILE_NAME_PROP]));
            string dstPath = Path.GetTempFileName();
            Process process = new Process();
            process.StartInfo.FileName = (Environment.OSVersion.Platform == PlatformID.Unix) ? "scp" : "pscp";
            string source = MigratorSettings.Instance.ZaltavexSourceLocation + ":" + path;
            // The source is quoted and any inner quotes are backslash-escaped. For example,
            // location srv and path /d/f.txt pass "srv:/d/f.txt" followed by the quoted temporary
            // path.
            process.StartInfo.Arguments = "\"" + source.Replace("\"", "\\\"") + "\" \"" + dstPath + "\"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.OutputDataReceived += ScpOutputDataReceived;
            process.ErrorDataReceived += ScpErrorDataReceived;
            if (!process.Start()) {
                throw new Exception("Failed to start SCP process");
            }
            // IoTimeout is used in milliseconds. A process that is still running is killed and the
            // attempt fails.
            if (!process.WaitForExit(MigratorSettings.Instance.IoTimeout)) {
                process.Kill();
                throw new Exception("SCP timedout. Process killed");
            }
            // Any nonzero exit code counts as failure.
            if (process.ExitCode != 0) {
                throw new Exception($"SCP ended with exit code {process.ExitCode}");
            }
            // The file length is checked before reading, so a wrong size throws before CONTENT is
            // touched.
            CheckSize(filePropertyList, () => new FileInfo(dstPath).Length, "SCP");
            FileStream file = File.Open(dstPath, FileMode.Open);
            try
            {
                BinaryReader br = new BinaryReader(file);
                // The cast to int limits how much one read can take.
                byte[] content = br.ReadBytes((int)file.Length);
                m_log.WriteLog(LogLevel.TRACE, $"File with size {content.Length} downloaded using SCP");
                AddProperty(filePropertyList, CONTENT_PROP, Convert.ToBase64String(content));
            }
            finally
            {
                // The stream is closed first so that the temporary file can be deleted.
                file.Dispose();
                File.Delete(dstPath);
            }
        }

        private void ScpErrorDataReceived(object sender, DataReceivedEventArgs e) {
            m_log.WriteLog(LogLevel.ERROR, "SCP: " + e.Data);
        }

        private void ScpOutputDataReceived(object sender, DataReceivedEventArgs e) {
            m_log.WriteLog(LogLevel.DEBUG, "SCP: " + e.Data);
        }

        /// <summary>
        /// The lambda always runs. FILE_SIZE missing or "-1" skips the comparison. Example:
        /// FILE_SIZE "2048" with 2000 bytes received throws, while "-1" accepts any size.
        /// Non-numeric FILE_SIZE throws from Convert.ToInt64, which the caller also treats as a
        /// failed download.
        /// </summary>
        private void CheckSize(Dictionary<string, string> filePropertyList, Func<long> getRealSize, string methodName) {
            long realSize = getRealSize.Invoke();
            long requestedSize = filePropertyList.ContainsKey(FILE_SIZE_PROP) ? Convert.ToInt64(filePropertyList[FILE_SIZE_PROP]) : -1;
            if (requestedSize > -1 && realSize != requestedSize) {
                throw new Exception($"{methodName} download failed. Required file size: {requestedSize}B, downloaded file size: {realSize}B");
            }
        }

        /// <summary>
        /// Adds or overwrites the value. The log shows at most 1024 characters; a 3000-character
        /// Base64 value logs its first 1024 followed by "...(skipped)".
        /// </summary>
        private void AddProperty(Dictionary<string, string> item, string propName, string propValue) {
            int preflen = Math.Min(propValue.Length, 1024);
            m_log.WriteLog(LogLevel.DEBUG, "Adding/Updating property " + propName + " = " + propValue.Substring(0, preflen) + ((propValue.Length > preflen) ? "...(skipped)" : ""));
            if (item.ContainsKey(propName)) {
                item[propName] = propValue;
            } else {
                item.Add(propName, propValue);
            }
        }

        /// <summary>
        /// Without an RCP client nothing is added. Every download method then lacks its keys, and
        /// DownloadFile returns false.
        /// </summary>
        private void AddCustomProperties(Dictionary<string, string> item, string itemId, string revId, string filename, string sizeStr = null) {
            if (m_rcpClient == null) {
                m_log.WriteLog(LogLevel.ERROR,
                    "Cannot add path and size properties to item. RCP connection is not established");
                return;
            }

            // Empty for the current version, and "REVID=7" for revision 7.
            string attachmentTypeId = String.IsNullOrEmpty(revId) ? String.Empty : "REVID=" + revId;
            string path = m_gw.GetAttachmentPath(m_gid, itemId, "", attachmentTypeId);
            if (string.IsNullOrEmpty(path)) {
                m_log.WriteLog(LogLevel.ERROR, "Folder path not provided by ZaltaVex GroupWare for item ID=" + itemId + " and revID=" + revId + ".");
                return;
            }
            AddProperty(item, FILE_PATH_PROP, path);
            // For revisions, and for a current version with empty EvnComplete, the attachment list
            // is scanned for entries of type "F". Each such entry overwrites the name and size it
            // has, and the loop stops at the first one that leaves both set. An entry without
            // AttType throws.
            if (string.IsNullOrEmpty(sizeStr)) {
                // No file size from groupware
                List<Dictionary<string, string>> attrs = m_gw.GetAttachmentList(m_gid, itemId, revId ?? "");
                foreach (var attr in attrs) {
                    if (attr["AttType"].Equals("F")) {
                        if (attr.ContainsKey("AttName")) { filename = attr["AttName"]; }
                        if (attr.ContainsKey("AttSize")) { sizeStr = attr["AttSize"]; }
                        m_log.WriteLog(LogLevel.DEBUG, "Found file " + filename + " of size " + sizeStr + "B for revId=" + revId + " using GroupWare API");
                        if (!string.IsNullOrEmpty(filename) && !string.IsNullOrEmpty(sizeStr)) { break; }
                    }
                }
            }
            // With no size at all, "-1" makes CheckSize accept any length, and the name gets a
            // suffix, so "report.doc" becomes "report.doc.fixmyname".
            if (string.IsNullOrEmpty(sizeStr)) {
                // No file size from groupware
                sizeStr = "-1"; 
                filename += ".fixmyname";
            }
            // Keeps only the last path segment, so "/docs/a/report.doc" becomes "report.doc".
            filename = Path.GetFileName(filename);
            AddProperty(item, FILE_NAME_PROP, filename);
            AddProperty(item, FILE_SIZE_PROP, sizeStr);
            // The second lookup asks with "TICKET&" or "TICKET&REVID=7". The result is stored as
            // FILE_URL only when it is not empty, and the WebDAV download depends on it.
            attachmentTypeId = "TICKET&" + attachmentTypeId;
            path = m_gw.GetAttachmentPath(m_gid, itemId, filename, attachmentTypeId);
            m_log.WriteLog(LogLevel.DEBUG, "Have URL=" + path + " for revId=" + revId + " download");
            if (!string.IsNullOrEmpty(path)) {
                AddProperty(item, FILE_URL_PROP, path);
            }
        }

        /// <summary>
        /// Throws a plain Exception naming the key, unlike the revision getters, which throw
        /// KeyNotFoundException.
        /// </summary>
        private string GetPropertyValue(string name) {
            if (m_propertyList.ContainsKey(name)) {
                return m_propertyList[name];
            }
            throw new Exception(name + " not found");
        }

        /// <summary>
        /// Adds only keys that are new. Values already present, from the item list, are kept and
        /// any difference is logged.
        /// </summary>
        private void UpdateItemWithInfo(Dictionary<string, string> item, Dictionary<string, string> info) {
            foreach (KeyValuePair<string, string> pair in info) {
                if (item.ContainsKey(pair.Key)) {
                    if (!item[pair.Key].Equals(pair.Value)) {
                        m_log.WriteLog(LogLevel.TRACE, "Server provided different property " + pair.Key + " value in GetItemList()=" + item[pair.Key] + " and in GetItemInfo=" + pair.Value + ". First value preserved");
                    }
                    continue;
                }
                item.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Reverses the caller's list in place, then wraps each entry. It skips entries without the
        /// ID key and repeated IDs. After the reversal the kept copy of a duplicate is the one that
        /// came last originally. A null input gives a null result, and input whose entries are all
        /// skipped gives an empty list.
        /// </summary>
        private void ProcessItemList(List<Dictionary<string, string>> inputList, ref List<IRevision> resultList, string idProperty) {
            if (inputList == null) {
                resultList = null;
                return;
            }
            // The reversal changes the list the caller passed in, not a copy.
            inputList.Reverse();
            resultList = new List<IRevision>();
            foreach (Dictionary<string, string> item in inputList) {
                if (!item.ContainsKey(idProperty)) {
                    m_log.WriteLog(LogLevel.ERROR, "Skipped invalid item: " + DictionaryToString(item) + ". Missing " + idProperty + " property");
                    continue;
                }
                // We need to check this because there is an issue in ZaltaVex GroupWare: Item is reported multiple times in list.
                if (resultList.Exists(revision => revision.RevID.Equals(item[idProperty]))) {
                    m_log.WriteLog(LogLevel.ERROR, "Skipped duplicit item with ID=" + item[idProperty]);
                    continue;
                }
                // The dictionary is stored by reference, so later additions by AddCustomProperties
                // and the download methods land in the same object.
                resultList.Add(new DocumentRevision(new KeyValuePair<string, Dictionary<string, string>>(item[idProperty], item)));
            }
        }
    }
}
