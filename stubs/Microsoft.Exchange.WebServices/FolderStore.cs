// Stand-in for an Exchange server's EWS endpoint: own code, not the vendor's. ExchangeService.Url (a file: URL or a
// folder path) names the data root, laid out as:
//   credentials.txt            "user:password" lines; when present, WebCredentials must match one line (else a
//                              ServiceRequestException, 401), an OAuthCredentials token must equal a password
//   directory.json             optional: {"Groups":{"list@dom":["a@dom","Name <b@dom>"]},"Names":{"legacy DN":"smtp"}}
//   <smtp address>/            a mailbox (chosen by ImpersonatedUserId, else the user name); the folder is Root and
//                              MsgFolderRoot; a missing one gives ServiceResponseException ErrorNonExistentMailbox
//     mailbox.json             optional: TimeZone (IANA id), Oof (OofSettings), Rules (inbox rules),
//                              UserConfigurations {"name":{"Dictionary":{..},"XmlData":"text"}}
//     <folder path>/           folders (Inbox, Sent Items, Deleted Items, Drafts, Junk Email, Calendar, Contacts, ...)
//       folder.json            optional: FolderClass (default by the top folder: Calendar, Contacts, Tasks, Notes,
//                              Journal, else IPF.Note), DisplayName, Permissions [{"User":"smtp|Default|Anonymous",..}]
//                              (Permissions only when a load asks for FolderSchema.Permissions, as in EWS)
//       <name>.eml|.vcf|.ics   an item's MIME content (IPM.Note, IPM.Contact, IPM.Appointment by default)
//       <name>.json            an item's EWS properties by name (ItemClass, IsRead, Flag, Categories, contact and task
//                              fields, Members, Recurrence {"Pattern":"Weekly",..}, Attachments, ExtendedProperties)
//   Public Folders/            the public folder tree (PublicFoldersRoot)
// Ids are paths relative to the root ("alice@example.com/Inbox/0001"); change keys are file times and sizes; sync
// states list ids and change keys, so a sync with a saved state returns only what changed since.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    internal sealed class FolderStore
    {
        internal const string PublicFolders = "Public Folders";
        private readonly string m_root;

        internal FolderStore(string root)
        {
            m_root = root;
        }

        // ---- request gate: tracing, credentials, mailbox ----

        private void Begin(ExchangeService service, string request)
        {
            service.Trace(TraceFlags.EwsRequest, request);
            var file = Path.Combine(m_root, "credentials.txt");
            if (!Directory.Exists(m_root))
            {
                throw new ServiceRequestException($"The request failed. The remote server could not be reached: {m_root} does not exist.",
                    new WebException("Unable to connect to the remote server", WebExceptionStatus.ConnectFailure));
            }
            // Without credentials.txt, every request passes with whatever credentials are set, or
            // none at all. An Exchange server authenticates each request.
            if (!File.Exists(file))
            {
                return;
            }
            var web = service.Credentials as WebCredentials;
            var secret = web?.Password ?? (service.Credentials as OAuthCredentials)?.Token;
            foreach (var line in File.ReadAllLines(file))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && !line.StartsWith("#") && line.Substring(colon + 1) == secret
                    && (web == null || string.Equals(line.Substring(0, colon), web.Username, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
            }
            throw new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized.",
                new WebException("The remote server returned an error: (401) Unauthorized.", WebExceptionStatus.ProtocolError));
        }

        private void End(ExchangeService service, string response) => service.Trace(TraceFlags.EwsResponse, response);

        internal static ServiceResponseException Error(ServiceError code, string message) => new ServiceResponseException(new ServiceResponse(code, message));

        /// <summary>The mailbox folder name for an address (case-insensitive), or null.</summary>
        private string FindMailbox(string smtp)
        {
            return smtp == null ? null : Directory.GetDirectories(m_root).Select(Path.GetFileName)
                .FirstOrDefault(d => string.Equals(d, smtp, StringComparison.OrdinalIgnoreCase) && d.Contains("@"));
        }

        private string Mailbox(ExchangeService service, string smtp = null)
        {
            // The impersonated address only picks the mailbox folder, and no impersonation right
            // is checked. Exchange refuses to impersonate a user the caller has no right to
            // impersonate.
            smtp = smtp ?? service.ImpersonatedUserId?.Id ?? (service.Credentials as WebCredentials)?.Username;
            return FindMailbox(smtp) ?? throw Error(ServiceError.ErrorNonExistentMailbox, $"The SMTP address {smtp} has no mailbox associated with it.");
        }

        private JObject MailboxSettings(ExchangeService service, string smtp = null) => ReadJson(Path.Combine(m_root, Mailbox(service, smtp), "mailbox.json")) ?? new JObject();

        // ---- folders ----

        private static readonly Dictionary<WellKnownFolderName, string> s_wellKnown = new Dictionary<WellKnownFolderName, string>
        {
            { WellKnownFolderName.Root, "" }, { WellKnownFolderName.MsgFolderRoot, "" }, { WellKnownFolderName.DeletedItems, "Deleted Items" },
            { WellKnownFolderName.SentItems, "Sent Items" }, { WellKnownFolderName.JunkEmail, "Junk Email" }, { WellKnownFolderName.SearchFolders, "Finder" },
            { WellKnownFolderName.RecipientCache, "Contacts/Recipient Cache" }, { WellKnownFolderName.SyncIssues, "Sync Issues" },
            { WellKnownFolderName.VoiceMail, "Voice Mail" },
        };

        private static readonly Dictionary<string, string> s_defaultClass = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Calendar", "IPF.Appointment" }, { "Contacts", "IPF.Contact" }, { "Tasks", "IPF.Task" }, { "Notes", "IPF.StickyNote" }, { "Journal", "IPF.Journal" },
        };

        private string FolderKey(ExchangeService service, FolderId id)
        {
            if (id.UniqueId != null)
            {
                if (id.UniqueId.Split('/').Any(s => s == ".." || s == "." || s.Length == 0))
                {
                    throw Error(ServiceError.ErrorInvalidIdMalformed, $"Id {id.UniqueId} is malformed.");
                }
                return id.UniqueId;
            }
            var name = id.FolderName.Value;
            if (name == WellKnownFolderName.PublicFoldersRoot)
            {
                return PublicFolders;
            }
            var path = s_wellKnown.TryGetValue(name, out var p) ? p : name.ToString();
            var mailbox = Mailbox(service);
            return path.Length == 0 ? mailbox : mailbox + "/" + path;
        }

        private string DirOf(string key) => Path.Combine(m_root, key.Replace('/', Path.DirectorySeparatorChar));

        private static JObject ReadJson(string file) => File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;

        private static string Stamp(params string[] files)
        {
            var existing = files.Where(File.Exists).Select(f => new FileInfo(f)).ToList();
            return existing.Count == 0 ? "0" : existing.Max(f => f.LastWriteTimeUtc.Ticks).ToString("x") + "-" + existing.Sum(f => f.Length).ToString("x");
        }

        private string ClassOf(string key, JObject meta)
        {
            int slash = key.LastIndexOf('/');
            if (meta?["FolderClass"] != null || slash < 0)
            {
                return (string)meta?["FolderClass"];
            }
            var parent = key.Substring(0, slash);
            if (parent.IndexOf('/') < 0)
            {
                return s_defaultClass.TryGetValue(key.Substring(slash + 1), out var cls) && parent != PublicFolders ? cls : "IPF.Note";
            }
            return ClassOf(parent, ReadJson(Path.Combine(DirOf(parent), "folder.json")));
        }

        private Folder MakeFolder(ExchangeService service, string key)
        {
            var dir = DirOf(key);
            if (!Directory.Exists(dir))
            {
                throw Error(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store.");
            }
            var metaFile = Path.Combine(dir, "folder.json");
            var meta = ReadJson(metaFile);
            var cls = ClassOf(key, meta);
            var folder = cls == null ? new Folder()
                : cls.StartsWith("IPF.Appointment") ? new CalendarFolder()
                : cls.StartsWith("IPF.Contact") ? new ContactsFolder()
                : cls.StartsWith("IPF.Task") ? new TasksFolder() : new Folder();
            int slash = key.LastIndexOf('/');
            folder.Service = service;
            folder.StorePath = key;
            folder.Id = new FolderId(key) { ChangeKey = Stamp(metaFile) };
            folder.ParentFolderId = slash < 0 ? null : new FolderId(key.Substring(0, slash));
            folder.DisplayName = (string)meta?["DisplayName"] ?? key.Substring(slash + 1);
            folder.FolderClass = cls;
            return folder;
        }

        /// <summary>Permissions, as in EWS, come only when a load asks for them (FolderSchema.Permissions).</summary>
        private void LoadPermissions(Folder folder)
        {
            folder.Permissions.m_items.Clear();
            foreach (JObject p in (ReadJson(Path.Combine(DirOf(folder.StorePath), "folder.json"))?["Permissions"] as JArray ?? new JArray()))
            {
                var permission = new FolderPermission();
                Fill(permission, p);
                var user = (string)p["User"];
                permission.UserId = Enum.TryParse(user, true, out StandardUser standard) ? new UserId(standard) : new UserId(user);
                folder.Permissions.InternalAdd(permission);
            }
        }

        internal Folder BindFolder(ExchangeService service, FolderId id)
        {
            Begin(service, $"GetFolder {id}");
            var folder = MakeFolder(service, FolderKey(service, id));
            End(service, $"GetFolder {folder.Id} {folder.DisplayName} {folder.FolderClass}");
            return folder;
        }

        internal FindFoldersResults FindFolders(ExchangeService service, FolderId parent, FolderView view)
        {
            Begin(service, $"FindFolder {parent} offset={view.Offset} max={view.PageSize}");
            var key = FolderKey(service, parent);
            var dir = DirOf(key);
            if (!Directory.Exists(dir))
            {
                throw Error(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store.");
            }
            var children = Directory.GetDirectories(dir).Select(d => key + "/" + Path.GetFileName(d)).OrderBy(k => k, StringComparer.Ordinal).ToList();
            var result = new FindFoldersResults();
            result.m_folders.AddRange(children.Skip(view.Offset).Take(view.PageSize).Select(k => MakeFolder(service, k)));
            result.MoreAvailable = view.Offset + result.m_folders.Count < children.Count;
            result.NextPageOffset = result.MoreAvailable ? view.Offset + result.m_folders.Count : (int?)null;
            End(service, $"FindFolder {result.m_folders.Count} of {children.Count}");
            return result;
        }

        private IEnumerable<string> AllFolders(string key)
        {
            foreach (var d in Directory.GetDirectories(DirOf(key)).OrderBy(d => d, StringComparer.Ordinal))
            {
                var child = key + "/" + Path.GetFileName(d);
                yield return child;
                foreach (var grandChild in AllFolders(child))
                {
                    yield return grandChild;
                }
            }
        }

        // ---- sync states: "id<TAB>change key" lines, deflated and base64-encoded ----

        private static string SaveState(SortedDictionary<string, string> state)
        {
            var text = Encoding.UTF8.GetBytes(string.Join("\n", state.Select(kv => kv.Key + "\t" + kv.Value)));
            using (var buffer = new MemoryStream())
            {
                using (var deflate = new DeflateStream(buffer, CompressionMode.Compress))
                {
                    deflate.Write(text, 0, text.Length);
                }
                return Convert.ToBase64String(buffer.ToArray());
            }
        }

        private static SortedDictionary<string, string> LoadState(string syncState)
        {
            var state = new SortedDictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(syncState))
            {
                return state;
            }
            try
            {
                using (var deflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(syncState)), CompressionMode.Decompress))
                using (var reader = new StreamReader(deflate, Encoding.UTF8))
                {
                    foreach (var line in reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var tab = line.IndexOf('\t');
                        state[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                }
                return state;
            }
            catch (Exception e) when (e is FormatException || e is InvalidDataException || e is ArgumentException)
            {
                throw Error(ServiceError.ErrorInvalidSyncStateData, "Synchronization state data is corrupt or otherwise invalid.");
            }
        }

        /// <summary>Compares the current ids and change keys with the state; applies up to max changes to the state.</summary>
        private static List<KeyValuePair<string, ChangeType>> Diff(SortedDictionary<string, string> state, IDictionary<string, string> current, int max, out bool more)
        {
            // Only Create, Update and Delete are produced here. EWS also reports ReadFlagChange
            // when only an item's read state changed, but a change of file stamps here always
            // counts as an Update.
            var changes = current.OrderBy(kv => kv.Key, StringComparer.Ordinal).Where(kv => !state.TryGetValue(kv.Key, out var ck) || ck != kv.Value)
                .Select(kv => new KeyValuePair<string, ChangeType>(kv.Key, state.ContainsKey(kv.Key) ? ChangeType.Update : ChangeType.Create))
                .Concat(state.Keys.Where(k => !current.ContainsKey(k)).Select(k => new KeyValuePair<string, ChangeType>(k, ChangeType.Delete)))
                .ToList();
            more = changes.Count > max;
            changes = changes.Take(max).ToList();
            foreach (var change in changes)
            {
                if (change.Value == ChangeType.Delete)
                {
                    state.Remove(change.Key);
                }
                else
                {
                    state[change.Key] = current[change.Key];
                }
            }
            return changes;
        }

        internal ChangeCollection<FolderChange> SyncFolderHierarchy(ExchangeService service, string syncState)
        {
            Begin(service, "SyncFolderHierarchy");
            var state = LoadState(syncState);
            var current = AllFolders(Mailbox(service)).ToDictionary(k => k, k => Stamp(Path.Combine(DirOf(k), "folder.json")));
            var result = new ChangeCollection<FolderChange>();
            foreach (var change in Diff(state, current, int.MaxValue, out var more))
            {
                result.m_changes.Add(new FolderChange
                {
                    ChangeType = change.Value,
                    FolderId = new FolderId(change.Key),
                    Folder = change.Value == ChangeType.Delete ? null : MakeFolder(service, change.Key),
                });
            }
            result.SyncState = SaveState(state);
            End(service, $"SyncFolderHierarchy {result.Count} changes");
            return result;
        }

        // ---- items ----

        /// <summary>Item files of a folder grouped by name: "name.json" (properties) and/or one content file (.eml, .vcf, .ics, ...).</summary>
        private Dictionary<string, string[]> ItemFiles(string key)
        {
            var dir = DirOf(key);
            if (!Directory.Exists(dir))
            {
                throw Error(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store.");
            }
            return Directory.GetFiles(dir).Where(f => !Path.GetFileName(f).StartsWith(".") && Path.GetFileName(f) != "folder.json")
                .GroupBy(f => key + "/" + Path.GetFileNameWithoutExtension(f)).ToDictionary(g => g.Key, g => g.ToArray());
        }

        internal ChangeCollection<ItemChange> SyncFolderItems(ExchangeService service, FolderId folderId, IEnumerable<ItemId> ignored, int max, string syncState)
        {
            Begin(service, $"SyncFolderItems {folderId} max={max}");
            var key = FolderKey(service, folderId);
            var state = LoadState(syncState);
            var files = ItemFiles(key);
            var current = files.ToDictionary(kv => kv.Key, kv => Stamp(kv.Value));
            foreach (var id in ignored ?? Enumerable.Empty<ItemId>())
            {
                if (current.TryGetValue(id.UniqueId, out var ck))
                {
                    state[id.UniqueId] = ck;
                }
            }
            var result = new ChangeCollection<ItemChange>();
            var changes = Diff(state, current, max, out var more);
            foreach (var change in changes)
            {
                result.m_changes.Add(new ItemChange
                {
                    ChangeType = change.Value,
                    ItemId = new ItemId(change.Key),
                    Item = change.Value == ChangeType.Delete ? null : MakeItem(service, change.Key, files[change.Key]),
                });
            }
            result.MoreChangesAvailable = more;
            result.SyncState = SaveState(state);
            End(service, $"SyncFolderItems {result.Count} changes, more={more}");
            return result;
        }

        internal Item BindItem(ExchangeService service, ItemId id)
        {
            Begin(service, $"GetItem {id}");
            int slash = id.UniqueId?.LastIndexOf('/') ?? -1;
            string[] files = null;
            if (slash <= 0 || !ItemFilesOf(id.UniqueId, out files))
            {
                throw Error(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
            }
            return MakeItem(service, id.UniqueId, files);
        }

        private bool ItemFilesOf(string id, out string[] files)
        {
            var key = id.Substring(0, id.LastIndexOf('/'));
            files = null;
            return Directory.Exists(DirOf(key)) && ItemFiles(key).TryGetValue(id, out files);
        }

        internal void Reload(ExchangeService service, ServiceObject obj, PropertySet propertySet)
        {
            Begin(service, $"Load {obj.StorePath}");
            if (obj is Item item)
            {
                if (!ItemFilesOf(item.StorePath, out _))
                {
                    throw Error(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
                }
                // Only ResetContent runs for an item. Properties filled from its JSON and headers
                // when it was made are not read again, whereas an EWS Load fetches them from the
                // server.
                item.ResetContent();
            }
            else if (!Directory.Exists(DirOf(obj.StorePath)))
            {
                throw Error(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store.");
            }
            else if (propertySet.Contains(FolderSchema.Permissions))
            {
                LoadPermissions((Folder)obj);
            }
            End(service, $"Load {obj.StorePath} done");
        }

        private static Item NewItem(string itemClass)
        {
            if (itemClass.StartsWith("IPM.Contact")) return new Contact();
            if (itemClass.StartsWith("IPM.DistList")) return new ContactGroup();
            if (itemClass.StartsWith("IPM.Task")) return new Task();
            if (itemClass.StartsWith("IPM.Appointment")) return new Appointment();
            if (itemClass == "IPM.Post") return new PostItem();
            if (itemClass.StartsWith("IPM.StickyNote")) return new Item();
            return new EmailMessage();
        }

        private Item MakeItem(ExchangeService service, string id, string[] files)
        {
            var jsonFile = files.FirstOrDefault(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
            var content = files.FirstOrDefault(f => f != jsonFile);
            var json = jsonFile == null ? new JObject() : ReadJson(jsonFile);
            var ext = Path.GetExtension(content ?? "").ToLowerInvariant();
            var itemClass = (string)json["ItemClass"] ?? (ext == ".vcf" ? "IPM.Contact" : ext == ".ics" ? "IPM.Appointment" : "IPM.Note");
            var item = NewItem(itemClass);
            // Every date property starts as the newest write time of the item's files, and for
            // .eml it is then taken from the Date header. Exchange keeps its own created, received
            // and modified times instead.
            var modified = ToService(service, files.Max(f => File.GetLastWriteTimeUtc(f)));
            item.Service = service;
            item.StorePath = id;
            item.Id = new ItemId(id) { ChangeKey = Stamp(files) };
            item.ParentFolderId = new FolderId(id.Substring(0, id.LastIndexOf('/')));
            item.ItemClass = itemClass;
            item.ContentFile = content;
            item.Size = (int)files.Sum(f => new FileInfo(f).Length);
            item.DateTimeReceived = item.DateTimeCreated = item.DateTimeSent = item.LastModifiedTime = modified;
            if (ext == ".eml")
            {
                var headers = ReadHeaders(content);
                item.Subject = headers.TryGetValue("subject", out var subject) ? DecodeWords(subject) : null;
                item.DisplayTo = headers.TryGetValue("to", out var to) ? DecodeWords(to) : null;
                item.DisplayCc = headers.TryGetValue("cc", out var cc) ? DecodeWords(cc) : null;
                // HasAttachments comes from the Content-Type header and from the JSON Attachments.
                // Parts inside the .eml never reach Attachments here, whereas Exchange lists the
                // attachments of the MIME content.
                item.HasAttachments = headers.TryGetValue("content-type", out var type) && type.StartsWith("multipart/mixed", StringComparison.OrdinalIgnoreCase);
                if (headers.TryGetValue("date", out var date) && DateTimeOffset.TryParse(
                    Regex.Replace(Regex.Replace(date, @"\(.*\)", "").Trim(), @"([+-]\d\d)(\d\d)$", "$1:$2"), out var sent))
                {
                    item.DateTimeSent = item.DateTimeReceived = item.DateTimeCreated = ToService(service, sent.UtcDateTime);
                }
            }
            Fill(item, json);
            item.HasAttachments |= item.Attachments.Count > 0;
            return item;
        }

        private static DateTime ToService(ExchangeService service, DateTime utc)
        {
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return service.TimeZone == TimeZoneInfo.Utc ? utc : DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, service.TimeZone), DateTimeKind.Unspecified);
        }

        private static Dictionary<string, string> ReadHeaders(string file)
        {
            var headers = new Dictionary<string, string>();
            string name = null;
            foreach (var line in File.ReadLines(file, Encoding.UTF8))
            {
                if (line.Length == 0)
                {
                    break;
                }
                if ((line[0] == ' ' || line[0] == '\t') && name != null)
                {
                    headers[name] += " " + line.Trim();
                    continue;
                }
                int colon = line.IndexOf(':');
                name = colon > 0 ? line.Substring(0, colon).Trim().ToLowerInvariant() : null;
                if (name != null && !headers.ContainsKey(name))
                {
                    headers[name] = line.Substring(colon + 1).Trim();
                }
                else
                {
                    name = null;
                }
            }
            return headers;
        }

        /// <summary>Decodes RFC 2047 encoded words (=?charset?B|Q?text?=).</summary>
        private static string DecodeWords(string value)
        {
            value = Regex.Replace(value, @"\?=\s+=\?", "?==?");
            return Regex.Replace(value, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
            {
                try
                {
                    var encoding = Encoding.GetEncoding(m.Groups[1].Value);
                    var text = m.Groups[3].Value;
                    if (m.Groups[2].Value.ToUpperInvariant() == "B")
                    {
                        return encoding.GetString(Convert.FromBase64String(text));
                    }
                    var bytes = new List<byte>();
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] == '=' && i + 2 < text.Length)
                        {
                            bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                            i += 2;
                        }
                        else
                        {
                            bytes.Add((byte)(text[i] == '_' ? ' ' : text[i]));
                        }
                    }
                    return encoding.GetString(bytes.ToArray());
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException)
                {
                    return m.Value;
                }
            });
        }

        // ---- JSON property files -> EWS objects ----

        /// <summary>Sets the object's properties named in the JSON object (unknown names are ignored).</summary>
        internal static void Fill(object target, JObject json)
        {
            foreach (var p in json.Properties())
            {
                var pi = target.GetType().GetProperty(p.Name);
                if (pi == null || p.Value.Type == JTokenType.Null)
                {
                    continue;
                }
                var current = pi.GetValue(target);
                var token = p.Value;
                switch (current)
                {
                    case StringList list:
                        foreach (var t in token) list.Add((string)t);
                        continue;
                    case DayOfTheWeekCollection days:
                        foreach (var t in token) days.Add(t.ToObject<DayOfTheWeek>());
                        continue;
                    case EmailAddressCollection addresses:
                        foreach (var t in token) addresses.InternalAdd((EmailAddress)ConvertToken(t, typeof(EmailAddress)));
                        continue;
                    case GroupMemberCollection members:
                        foreach (var t in token) members.Add(new GroupMember { AddressInformation = (EmailAddress)ConvertToken(t, typeof(EmailAddress)) });
                        continue;
                    case AttachmentCollection attachments:
                        foreach (JObject t in token)
                        {
                            var attachment = new FileAttachment { m_content = Convert.FromBase64String((string)t["Content"] ?? "") };
                            Fill(attachment, t);
                            attachment.Size = attachment.m_content.Length;
                            attachments.InternalAdd(attachment);
                        }
                        continue;
                    case ExtendedPropertyCollection properties:
                        foreach (JObject t in token) properties.InternalAdd(ToExtendedProperty(t));
                        continue;
                    case DictionaryProperty<EmailAddressKey, EmailAddress> d: FillDictionary(d, (JObject)token); continue;
                    case DictionaryProperty<ImAddressKey, string> d: FillDictionary(d, (JObject)token); continue;
                    case DictionaryProperty<PhoneNumberKey, string> d: FillDictionary(d, (JObject)token); continue;
                    case DictionaryProperty<PhysicalAddressKey, PhysicalAddressEntry> d: FillDictionary(d, (JObject)token); continue;
                }
                if (token is JObject nested && current != null && current.GetType().Namespace == typeof(Item).Namespace && !(current is Recurrence))
                {
                    Fill(current, nested);
                }
                else if (pi.CanWrite)
                {
                    pi.SetValue(target, ConvertToken(token, pi.PropertyType));
                }
            }
        }

        private static void FillDictionary<TKey, TEntry>(DictionaryProperty<TKey, TEntry> dictionary, JObject json) where TKey : struct
        {
            foreach (var p in json.Properties())
            {
                dictionary.m_entries[(TKey)Enum.Parse(typeof(TKey), p.Name, true)] = (TEntry)ConvertToken(p.Value, typeof(TEntry));
            }
        }

        private static object ConvertToken(JToken token, Type type)
        {
            var text = token.Type == JTokenType.String ? (string)token : null;
            if (type == typeof(FolderId)) return new FolderId(text);
            if (type == typeof(ItemId)) return new ItemId(text);
            if (type == typeof(MessageBody) && text != null) return new MessageBody(text);
            if (type == typeof(OofReply) && text != null) return new OofReply(text);
            if (type == typeof(StringList)) return new StringList(token.Select(t => (string)t));
            if (type == typeof(EmailAddress) && text != null)
            {
                var m = Regex.Match(text, @"^\s*(.*?)\s*<([^>]*)>\s*$");
                return m.Success ? new EmailAddress(m.Groups[1].Value.Trim('"'), m.Groups[2].Value) : new EmailAddress(text.Trim());
            }
            if (type == typeof(Recurrence))
            {
                var pattern = typeof(Recurrence).GetNestedType((string)token["Pattern"] + "Pattern");
                if (pattern == null || pattern.IsAbstract)
                {
                    throw Error(ServiceError.ErrorItemCorrupt, $"Unknown recurrence pattern {token["Pattern"]}.");
                }
                var recurrence = (Recurrence)Activator.CreateInstance(pattern);
                Fill(recurrence, (JObject)token);
                return recurrence;
            }
            if (token is JObject json && type.Namespace == typeof(Item).Namespace)
            {
                var value = Activator.CreateInstance(type, true);
                Fill(value, json);
                return value;
            }
            return token.ToObject(type);
        }

        private static ExtendedProperty ToExtendedProperty(JObject json)
        {
            var mapiType = json["Type"].ToObject<MapiPropertyType>();
            var definition = json["Tag"] != null ? new ExtendedPropertyDefinition((int)json["Tag"], mapiType)
                : json["PropertySetId"] != null ? new ExtendedPropertyDefinition((Guid)json["PropertySetId"], (int)json["Id"], mapiType)
                : new ExtendedPropertyDefinition(json["PropertySet"].ToObject<DefaultExtendedPropertySet>(), (int)json["Id"], mapiType);
            Type clr;
            switch (mapiType)
            {
                case MapiPropertyType.Binary: clr = typeof(byte[]); break;
                case MapiPropertyType.BinaryArray: clr = typeof(byte[][]); break;
                case MapiPropertyType.Boolean: clr = typeof(bool); break;
                case MapiPropertyType.CLSID: clr = typeof(Guid); break;
                case MapiPropertyType.Double: clr = typeof(double); break;
                case MapiPropertyType.Integer: clr = typeof(int); break;
                case MapiPropertyType.IntegerArray: clr = typeof(int[]); break;
                case MapiPropertyType.Long: clr = typeof(long); break;
                case MapiPropertyType.Short: clr = typeof(short); break;
                case MapiPropertyType.StringArray: clr = typeof(string[]); break;
                case MapiPropertyType.SystemTime: clr = typeof(DateTime); break;
                case MapiPropertyType.SystemTimeArray: clr = typeof(DateTime[]); break;
                default: clr = typeof(string); break;
            }
            return new ExtendedProperty(definition, json["Value"]?.ToObject(clr));
        }

        // ---- mailbox settings and directory ----

        internal UserConfiguration BindUserConfiguration(ExchangeService service, string name, WellKnownFolderName parent)
        {
            // The parent folder appears only in the trace, and configurations are looked up by
            // name in mailbox.json. EWS binds a user configuration in the given folder.
            Begin(service, $"GetUserConfiguration {name} in {parent}");
            var json = MailboxSettings(service)["UserConfigurations"]?[name] as JObject
                ?? throw Error(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
            var configuration = new UserConfiguration(name);
            foreach (var p in (json["Dictionary"] as JObject ?? new JObject()).Properties())
            {
                configuration.Dictionary[p.Name] = (p.Value as JValue)?.Value;
            }
            configuration.XmlData = json["XmlData"] == null ? null : Encoding.UTF8.GetBytes((string)json["XmlData"]);
            End(service, $"GetUserConfiguration {name} found");
            return configuration;
        }

        internal RuleCollection GetInboxRules(ExchangeService service, string smtp)
        {
            Begin(service, $"GetInboxRules {smtp}");
            var rules = new RuleCollection();
            foreach (JObject json in MailboxSettings(service, smtp)["Rules"] as JArray ?? new JArray())
            {
                var rule = new Rule();
                Fill(rule, json);
                rules.m_rules.Add(rule);
            }
            End(service, $"GetInboxRules {rules.Count} rules");
            return rules;
        }

        internal OofSettings GetUserOofSettings(ExchangeService service, string smtp)
        {
            Begin(service, $"GetUserOofSettings {smtp}");
            var settings = new OofSettings();
            if (MailboxSettings(service, smtp)["Oof"] is JObject json)
            {
                Fill(settings, json);
            }
            End(service, $"GetUserOofSettings {settings.State}");
            return settings;
        }

        internal GetUserAvailabilityResults GetUserAvailability(ExchangeService service, List<AttendeeInfo> attendees)
        {
            Begin(service, $"GetUserAvailability {string.Join(",", attendees.Select(a => a.SmtpAddress))}");
            var results = new GetUserAvailabilityResults();
            foreach (var attendee in attendees)
            {
                if (FindMailbox(attendee.SmtpAddress) == null)
                {
                    results.AttendeesAvailability.m_responses.Add(new AttendeeAvailability(ServiceError.ErrorNonExistentMailbox, $"The SMTP address {attendee.SmtpAddress} has no mailbox associated with it."));
                    continue;
                }
                var zone = (string)MailboxSettings(service, attendee.SmtpAddress)["TimeZone"];
                // Working hours carry only a time zone in this stub, UTC when mailbox.json names
                // none. Exchange also returns working days and start and end times.
                var hours = new WorkingHours { TimeZone = zone == null ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(zone) };
                results.AttendeesAvailability.m_responses.Add(new AttendeeAvailability(ServiceError.NoError, null) { WorkingHours = hours });
            }
            End(service, $"GetUserAvailability {results.AttendeesAvailability.Count} answers");
            return results;
        }

        private JObject DirectoryJson() => ReadJson(Path.Combine(m_root, "directory.json")) ?? new JObject();

        internal ExpandGroupResults ExpandGroup(ExchangeService service, string smtp)
        {
            Begin(service, $"ExpandDL {smtp}");
            // Groups come only from directory.json's Groups, matched by the whole address without
            // regard to case. EWS expands distribution lists held by the server's directory.
            var group = (DirectoryJson()["Groups"] as JObject)?.Properties().FirstOrDefault(p => string.Equals(p.Name, smtp, StringComparison.OrdinalIgnoreCase))
                ?? throw Error(ServiceError.ErrorNameResolutionNoResults, "No results were found.");
            var results = new ExpandGroupResults();
            results.m_members.AddRange(group.Value.Select(t => (EmailAddress)ConvertToken(t, typeof(EmailAddress))));
            End(service, $"ExpandDL {results.Count} members");
            return results;
        }

        internal NameResolutionCollection ResolveName(ExchangeService service, string name)
        {
            Begin(service, $"ResolveNames {name}");
            var results = new NameResolutionCollection();
            // A name resolves only by a whole-name match in directory.json's Names or to a mailbox
            // folder of that address, so there is at most one result. EWS ResolveNames also
            // matches partial names and can return several candidates.
            var smtp = (DirectoryJson()["Names"] as JObject)?.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value
                .ToString() ?? FindMailbox(name);
            if (smtp != null)
            {
                results.m_items.Add(new NameResolution(new EmailAddress(name, smtp)));
            }
            End(service, $"ResolveNames {results.Count} found");
            return results;
        }
    }
}
