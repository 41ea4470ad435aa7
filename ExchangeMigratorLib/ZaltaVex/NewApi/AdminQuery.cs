/*
 * Generic XML envelopes for calls in the admin:iq:rpc namespace. AdminQuery carries a command name
 * and typed command parameters. The two result types map a reply rooted at a query element:
 * AdminQueryListResult reads item elements under result together with the offset and overallcount
 * elements, and AdminQueryResult reads a single typed result. Both result types expose an error
 * element that reading code can check.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi {
    public class AdminQuery<CommandParamsType> : IQuery {
        [XmlElement(ElementName = "commandname")]
        public string CommandName {
            get; set;
        }

        [XmlElement(ElementName = "commandparams")]
        public CommandParamsType CommandParams {
            get; set;
        }
        /// <summary>
        /// This satisfies IQuery and returns the same namespace that the result types use for their
        /// roots.
        /// </summary>
        public string GetDefaultNs() {
            return "admin:iq:rpc";
        }
    }

    [XmlRoot(ElementName = "query", Namespace = "admin:iq:rpc")]
    public class AdminQueryListResult<ResultType> : IQuery {
        [XmlElement(ElementName = "error")]
        public Error Error {
            get; set;
        }

        [XmlArray(ElementName = "result")]
        [XmlArrayItem(ElementName = "item")]
        public List<ResultType> Data {
            get; set;
        }

        [XmlElement(ElementName = "offset")]
        public int Offset {
            get; set;
        }

        [XmlElement(ElementName = "overallcount")]
        public int OverallCount {
            get; set;
        }

        public string GetDefaultNs() {
            return "admin:iq:rpc";
        }
    }

    [XmlRoot(ElementName = "query", Namespace = "admin:iq:rpc")]
    public class AdminQueryResult<ResultType> : IQuery {
        [XmlElement(ElementName = "error")]
        public Error Error {
            get; set;
        }

        [XmlElement(ElementName = "result")]
        public ResultType Data {
            get; set;
        }

        public string GetDefaultNs() {
            return "admin:iq:rpc";
        }
    }
}
