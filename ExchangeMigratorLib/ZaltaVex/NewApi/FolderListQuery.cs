/*
 * Request and reply shapes for listing an account's folders. The query names the account by email
 * and carries an onlydefault integer. Each result holds a folder's name, id and type, plus its
 * subfolders as nested results of the same type, so a reply forms a tree.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    public class FolderListQuery {
        [XmlElement(ElementName = "accountemail")]
        public string AccountEmail {
            get; set;
        }

        [XmlElement(ElementName = "onlydefault")]
        public int OnlyDefault {
            get; set;
        }
    }

    public class FolderListResult {
        [XmlElement(ElementName = "name")]
        public string Name {
            get; set;
        }

        [XmlElement(ElementName = "id")]
        public string Id {
            get; set;
        }

        [XmlElement(ElementName = "foldertype")]
        public string FolderType {
            get; set;
        }

        [XmlArray(ElementName = "subfolders")]
        [XmlArrayItem(ElementName = "item")]
        public List<FolderListResult> SubFolderList {
            get; set;
        }
    }
}
