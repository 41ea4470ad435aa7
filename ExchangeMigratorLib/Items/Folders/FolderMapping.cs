using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ZaltavexUtils.Log;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders
{
	[XmlRoot(ElementName = "Mapping")]
	public class FolderMapping
	{
		private Logger.Helper m_log = new Logger.Helper("FolderMapping");

		/// <summary>
		/// Map containing Exchange folders for special (exported) ZaltaVex folders
		/// </summary>
		private Dictionary<ZaltaVexFolderType, string> m_mapping { get; } = new Dictionary<ZaltaVexFolderType, string>()
		{
			{ ZaltaVexFolderType.Sent, null },
			{ ZaltaVexFolderType.Trash, null },
			{ ZaltaVexFolderType.Drafts, null }
		};

		/// <summary>
		/// The dictionary is private, so XmlSerializer sees only these three properties. They read
		/// and write the pre-seeded keys, and those keys must stay in the dictionary or the getters
		/// throw KeyNotFoundException.
		/// </summary>
		[XmlElement(ElementName = "Sent")]
		public string Sent
		{
			get { return m_mapping[ZaltaVexFolderType.Sent]; }
			set { m_mapping[ZaltaVexFolderType.Sent] = value; }
		}

		[XmlElement(ElementName = "Trash")]
		public string Trash
		{
			get { return m_mapping[ZaltaVexFolderType.Trash]; }
			set { m_mapping[ZaltaVexFolderType.Trash] = value; }
		}

		[XmlElement(ElementName = "Drafts")]
		public string Drafts
		{
			get { return m_mapping[ZaltaVexFolderType.Drafts]; }
			set { m_mapping[ZaltaVexFolderType.Drafts] = value; }
		}

		/// <summary>
		/// Test, whether the settings have any special folder setup
		/// </summary>
		/// <returns>True if no mail folders are in "settings" element</returns>
		public bool IsEmpty()
		{
			// Null and empty both count as unset.
			return
				string.IsNullOrEmpty(Sent) &&
				string.IsNullOrEmpty(Trash) &&
				string.IsNullOrEmpty(Drafts);
		}

		/// <summary>
		/// Stores the UTF-7 encoded folder name for the given special folder type
		/// </summary>
		/// <param name="folderType">Typ special folder v ZaltaVex/Outlook</param>
		/// <param name="folderName">Nazev slozky v Exchange</param>
		public void SetUtf7FolderName(string folderName, ZaltaVexFolderType folderType)
		{
			// Only Sent, Trash and Drafts are seeded, so every other folder type is logged and
			// ignored.
			if (!m_mapping.ContainsKey(folderType))
			{
				m_log.WriteLog(LogLevel.WARNING, string.Format("Cannot add mapping for folder {0} type {1}", folderName, folderType));
				return;
			}

			// UTF-7 output is pure 7-bit ASCII, so decoding it as ASCII keeps the same text. Plain
			// letters pass through unchanged, while non-ASCII characters become '+'-prefixed
			// base64 runs.
			m_mapping[folderType] = Encoding.ASCII.GetString(Encoding.UTF7.GetBytes(folderName));

			m_log.WriteLog(LogLevel.DEBUG, string.Format("Added folder mapping for special folder {0} named {1}", folderType, folderName));
		}

		/// <summary>
		/// Serializes the folder mapping list to a xml file
		/// </summary>
		/// <returns>path to the serialized file</returns>
		public string Serialize()
		{
			return XmlUtils.Serialize<FolderMapping>(this, "foldermapping.xml", true);
		}

		public static string GetDefaultIwName(ZaltaVexFolderType folderType, string sourceFolderName)
		{
			switch (folderType)
			{
				case ZaltaVexFolderType.Inbox:
					return "INBOX";

				case ZaltaVexFolderType.Junk:
					return "~spam";

				case ZaltaVexFolderType.RemovedFolder:
					return "@@TRASH@@";

				case ZaltaVexFolderType.Trash:
				case ZaltaVexFolderType.Drafts:
				case ZaltaVexFolderType.Sent:
					// The enum name as text, e.g. "Sent". The source folder name is ignored for
					// these types.
					return string.Format("{0}", folderType);

				default:
					// A null or empty source name gives an empty string.
					if (string.IsNullOrEmpty(sourceFolderName))
					{
						return string.Empty;
					}
					var folderName = sourceFolderName;
					// Characters that are invalid in file names become '_', e.g. "a/b" gives
					// "a_b". The set depends on the platform.
					foreach (var fileNameChar in Path.GetInvalidFileNameChars())
					{
						folderName = folderName.Replace(fileNameChar, '_');
					}
					return folderName;
			}
		}
	}
}
