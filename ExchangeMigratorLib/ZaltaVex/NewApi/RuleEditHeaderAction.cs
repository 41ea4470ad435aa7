/*
 * Action that edits message headers, keeping all base action fields and adding a list of header
 * edits. Each edit is its own RuleItem with the fixed class name TRuleEditHeaderList and a details
 * object holding edit type, header, optional regex and value. The constructor passes
 * TRuleEditHeaderAction to RuleAction, which sets both ClassName and ActionType from it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
	// [classname = "TRuleEditHeaderAction"]
	public class RuleEditHeaderAction : RuleAction
	{
		/// <summary>
		/// XmlElement on a list writes one "headers" element per entry, with no wrapping element.
		/// </summary>
		[XmlElement(ElementName = "headers")]
		public List<EditHeader> HeaderList { get; set; }

		public class EditHeader : RuleItem
		{
			[XmlElement(ElementName = "item")]
			public EditHeaderDetails Details { get; set; }

			public class EditHeaderDetails
			{
				[XmlElement(ElementName = "editheadertype")]
				public int EditType { get; set; }

				[XmlElement(ElementName = "header")]
				public string Header { get; set; }

				[XmlElement(ElementName = "hasregex")]
				public int HasRegex { get; set; }

				[XmlElement(ElementName = "regex")]
				public string Regex { get; set; }

				[XmlElement(ElementName = "value")]
				public string Value { get; set; }
			}

			public EditHeader() : base($"TRuleEditHeaderList")
			{
				// Created up front so callers can set detail fields without a null check.
				Details = new EditHeaderDetails();
			}
		}

		public RuleEditHeaderAction() : base(RuleActionClass.TRuleEditHeaderAction)
		{
		}
	}
}
