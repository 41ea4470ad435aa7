/*
 * Builds a tab-indented, XML-style text document in memory from EWS-style recurrence, body,
 * address and string-list values. Callers open elements, add leaf values and close elements in
 * matching order. Each opened name is pushed on a shared stack and popped on close, and the depth
 * of that stack sets the indentation. The Write* helpers drop null or empty values, so missing
 * data produces no element rather than an empty one. ToString returns the accumulated text and
 * logs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.Protocols;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.Eas
{
	public class EasWriter
	{
		#region Private/protected properties
		/// <summary>
		/// Output buffer that is only ever appended to, so one instance accumulates one document.
		/// </summary>
		private StringBuilder m_easContent;
		/// <summary>
		/// Stack of the currently open element names, innermost last; CloseElement pops it and
		/// ElementsTabs reads its count.
		/// </summary>
		private List<string> m_openedElements;
		/// <summary>
		/// Prefix used by the two-argument WriteStringValue and by AddElementWithDefaultPrefix; an
		/// empty prefix gives bare node names with no colon.
		/// </summary>
		private readonly string m_defaultPrefix;
		#endregion

		#region Constructors / initializations
		public EasWriter(string defaultPrefix)
		{
			m_easContent = new StringBuilder();
			m_openedElements = new List<string>();
			m_defaultPrefix = defaultPrefix;
		}

		#endregion

		#region Private methods
		private string ElementsTabs(int plus)
		{
		    // Returns (open count − 1 + plus) tabs, or none when that is zero or less: with 0 or 1
		    // elements open an opening tag gets no tab, with 3 open it gets 2, and a leaf written
		    // with plus 1 under 3 open gets 3.
		    return m_openedElements.Count - 1 + plus <= 0 ? string.Empty : new string('\t', m_openedElements.Count - 1 + plus);
		}

		private void WriteOptionalAddress(string address, string node)
		{
			if (!string.IsNullOrEmpty(address))
			{
				WriteStringValue(address, node);
			}
		}

		private void WriteWeeklyPattern(IRecurrence weekly)
		{
			// Adds each day's bits, so Monday and Wednesday give 2 + 8 = 10; a total of 0 (no
			// days, or only unmapped ones) writes nothing.
			var mask = 0;
			foreach (var day in weekly.DaysOfTheWeek)
			{
				mask += GetValueForDay(day);
			}

			if (mask > 0)
			{
				WriteStringValue(mask.ToString(), "DayOfWeekMask");
			}
		}

		private void WriteMonthlyPattern(IRecurrence monthly)
		{
			// A day of 0 or below counts as unset, so no DayOfMonth element is written.
			if (monthly.DayOfMonth > 0)
			{
				WriteStringValue(monthly.DayOfMonth.ToString(), "DayOfMonth");
			}
		}

		private void WriteDayOfWeekMask(DayOfTheWeek dayOfTheWeek)
		{
			var dayMask = GetValueForDay(dayOfTheWeek);
			if (dayMask > 0)
			{
				WriteStringValue(dayMask.ToString(), "DayOfWeekMask");
			}
		}

		private void WriteDayOfTheWeekIndex(DayOfTheWeekIndex index)
		{
			// Adds one to the EWS index, so First (0) through Last (4) become 1 through 5.
			WriteStringValue((Convert.ToInt32(index) + 1).ToString(), "Instance");
		}

		private void WriteRelativeMonthlyPattern(IRecurrence relativeMonthly)
		{
			WriteDayOfWeekMask(relativeMonthly.DayOfTheWeek);
			WriteDayOfTheWeekIndex(relativeMonthly.DayOfTheWeekIndex);
		}

		private void WriteYearlyPattern(IRecurrence yearly)
		{
			// Unlike the monthly case, DayOfMonth is written even when it is 0, because "0" is not
			// empty; MonthOfYear is the numeric value of the Month enum.
			WriteStringValue(yearly.DayOfMonth.ToString(), "DayOfMonth");
			WriteStringValue(Convert.ToInt32(yearly.Month).ToString(), "MonthOfYear");
		}

		private void WriteRelativeYearlyPattern(IRecurrence relativeYearly)
		{
			WriteStringValue(Convert.ToInt32(relativeYearly.Month).ToString(), "MonthOfYear");
			WriteDayOfWeekMask(relativeYearly.DayOfTheWeek);
			WriteDayOfTheWeekIndex(relativeYearly.DayOfTheWeekIndex);
		}

		/// <summary>
		/// Regeneration throws before anything is written, and NoRecurrence returns empty, which
		/// makes WriteRecurrence write nothing. Any other type picks its string from the table by
		/// its numeric enum value, so a value past the end of the table throws
		/// IndexOutOfRangeException.
		/// </summary>
		private string GetRecurrenceType(IRecurrence recurrence)
		{
			switch (recurrence.RecurrenceType)
			{
				case RecurrenceType.Regeneration:
					throw new NotSupportedException("Regeneration recurrence patterns are not supported by ZaltaVex Server");
				case RecurrenceType.NoRecurrence:
					return string.Empty;
				default:
					// the EAS number of the pattern (MS-ASCAL Recurrence Type)
					return new[] { "", "", "0", "1", "2", "3", "5", "6" }[(int)recurrence.RecurrenceType];
			}
		}

		/// <summary>
		/// Single days map to one bit, Day to all seven (0x7F = 127), Weekday to Monday–Friday
		/// (0x3E = 62) and WeekendDay to Saturday plus Sunday (0x41 = 65); anything else gives 0.
		/// </summary>
		private int GetValueForDay(DayOfTheWeek day)
		{
			switch (day)
			{
				case DayOfTheWeek.Day:
					return (int)QuasazoDayOfWeek.Sunday | (int)QuasazoDayOfWeek.Monday | (int)QuasazoDayOfWeek.Tuesday | (int)QuasazoDayOfWeek.Wednesday | (int)QuasazoDayOfWeek.Thursday | (int)QuasazoDayOfWeek.Friday | (int)QuasazoDayOfWeek.Saturday;
				case DayOfTheWeek.Friday:
					return (int)QuasazoDayOfWeek.Friday;
				case DayOfTheWeek.Monday:
					return (int)QuasazoDayOfWeek.Monday;
				case DayOfTheWeek.Saturday:
					return (int)QuasazoDayOfWeek.Saturday;
				case DayOfTheWeek.Sunday:
					return (int)QuasazoDayOfWeek.Sunday;
				case DayOfTheWeek.Thursday:
					return (int)QuasazoDayOfWeek.Thursday;
				case DayOfTheWeek.Tuesday:
					return (int)QuasazoDayOfWeek.Tuesday;
				case DayOfTheWeek.Wednesday:
					return (int)QuasazoDayOfWeek.Wednesday;
				case DayOfTheWeek.Weekday:
					return (int)QuasazoDayOfWeek.Monday | (int)QuasazoDayOfWeek.Tuesday | (int)QuasazoDayOfWeek.Wednesday | (int)QuasazoDayOfWeek.Thursday | (int)QuasazoDayOfWeek.Friday;
				case DayOfTheWeek.WeekendDay:
					return (int)QuasazoDayOfWeek.Saturday | (int)QuasazoDayOfWeek.Sunday;
				default:
					return 0x0;
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// One bit per day, starting with Sunday at the lowest bit, so several days combine into
		/// one mask.
		/// </summary>
		[Flags]
		private enum QuasazoDayOfWeek
		{
			Sunday = 0x1,
			Monday = 0x2,
			Tuesday = 0x4,
			Wednesday = 0x8,
			Thursday = 0x10,
			Friday = 0x20,
			Saturday = 0x40
		}

		public class Element
		{
			private readonly string m_name;

			public Element(string name)
			{
				m_name = name;
			}

			public string Name
			{
				get
				{
					return m_name;
				}
			}
		}

		/// <summary>
		/// Chooses the formatter WriteRecurrence uses for Until: Eas calls
		/// ProtocolUtils.GetEasDateZulu and Versit calls GetVersitDateZulu.
		/// </summary>
		public enum DateFormat
		{
			Eas,
			Versit
		}

		/// <summary>
		/// Each attribute is appended verbatim as " key='value'", so keys and values must already
		/// be XML-safe and free of single quotes. With one attribute k=v the line is "&lt;name
		/// k='v'&gt;"; with none it is "&lt;name &gt;".
		/// </summary>
		public void OpenElement(string element, Dictionary<string, string> attributeList)
		{
			var attributes = string.Empty;
			foreach (var keyValue in attributeList)
			{
				attributes += " " + keyValue.Key + "='" + keyValue.Value + "'";
			}
			m_easContent.Append(ElementsTabs(0) + "<" + element + " " + attributes + ">\n");
			m_openedElements.Add(element);

		}

		/// <summary>
		/// Appends raw text with no indentation, escaping or newline, and leaves the open-element
		/// stack unchanged.
		/// </summary>
		public void WriteText(string text)
		{
			m_easContent.Append(text);
		}

		public void OpenElement(string prefix, string element)
		{
			// Adds the colon only when a prefix is given: ("p", "Body") gives "p:Body" and ("",
			// "Body") gives "Body".
			OpenElement(string.Format("{0}{2}{1}", prefix, element, string.IsNullOrEmpty(prefix) ? "" : ":"));
		}

		public void OpenElement(string element)
		{
			m_easContent.Append(string.Format("{1}<{0}>\n", element, ElementsTabs(0)));
			m_openedElements.Add(element);
		}

		public void CloseElement()
		{
			// Last throws InvalidOperationException when nothing is open, so each CloseElement
			// needs an earlier OpenElement; indentation uses the depth before the pop.
			var element = m_openedElements.Last();

			m_easContent.Append(string.Format("{1}</{0}>\n", element,ElementsTabs(0)));
			m_openedElements.RemoveAt(m_openedElements.Count - 1);
		}

		public void AddElementWithDefaultPrefix(string node, string nodeValue)
		{
			AddElement(m_defaultPrefix,node,nodeValue);
		}

		public void AddElement(string prefix, string node, string nodeValue)
		{
			AddElement(
				$"{prefix}{(string.IsNullOrEmpty(prefix) ? "" : ":")}{node}", nodeValue);
		}

		/// <summary>
		/// The ampersand is replaced first so that the entities added by the later replacements are
		/// not escaped again; for example, "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c". A
		/// null value yields "&lt;n&gt;&lt;/n&gt;", and the leaf gets one tab per open element.
		/// </summary>
		public void AddElement(string node, string nodeValue)
		{
			// replace special XML characters (this is XML-only code)
			if (!string.IsNullOrEmpty(nodeValue))
			{
				nodeValue = nodeValue.Replace("&", "&amp;");
				nodeValue = nodeValue.Replace("<", "&lt;");
				nodeValue = nodeValue.Replace(">", "&gt;");
				nodeValue = nodeValue.Replace("\"", "&quot;");
				nodeValue = nodeValue.Replace("'", "&apos;");
			}

			m_easContent.Append(string.Format("{2}<{0}>{1}</{0}>\n", node, nodeValue, ElementsTabs(1)));
		}

		public override string ToString()
		{
			// Each call writes the whole document to the log at Info level before returning it.
			var output = m_easContent.ToString();
			var log = new Helper("EasWriter");
			log.WriteLog(Zaltavex.ZaltavexUtils.Log.LogLevel.Info, "EAS: " + output);
			
			return output;
		}

		public void WriteStringValue(string value, string node)
		{
			WriteStringValue(m_defaultPrefix,value, node);
		}

		public void WriteStringValue(string prefix,string value, string node)
		{
			// Null or empty values are dropped, so the element is left out rather than written
			// empty.
			if (!string.IsNullOrEmpty(value))
			{
				AddElement(prefix, node, value);
			}
		}

		/// <summary>
		/// A null list writes nothing. Each item becomes its own element under the same node name,
		/// and empty items are still written because this path skips the empty check.
		/// </summary>
		public void WriteStringList(StringList list, string node)
		{
			if (list != null)
			{
				foreach (var item in list)
				{
					AddElementWithDefaultPrefix(node, item);
				}
			}
		}

        public void WriteBody(MessageBody body)
        {
            if (body == null) return;

            // HTML bodies are typed "2" and all others "1". The same value is written again as
            // NativeBodyType after Body is closed, so it sits beside Body rather than inside it.
            var bodyType = (body.BodyType == BodyType.HTML) ? "2" : "1";

            OpenElement("Body");
            WriteStringValue(bodyType, "Type");
            WriteStringValue(body.Text, "Data");
            CloseElement();
            WriteStringValue(bodyType, "NativeBodyType");
        }

		/// <summary>
		/// The prefix is joined to each field name, so "Home" gives HomeStreet and HomeCity; empty
		/// fields are skipped, and a null address throws NullReferenceException.
		/// </summary>
		public void WritePhysicalAddress(string prefix, PhysicalAddressEntry address)
		{
			WriteOptionalAddress(address.Street,prefix+"Street");
			WriteOptionalAddress(address.State, prefix + "State");
			WriteOptionalAddress(address.City, prefix + "City");
			WriteOptionalAddress(address.CountryOrRegion, prefix + "Country");
		    WriteOptionalAddress(address.PostalCode, prefix + "PostalCode");
		        
		}

		public bool IsInfinityDate(DateTime date)
		{
		    // Any year from 4500 on counts as having no real end: 4500 is infinite, 4499 is not.
		    return date.Year > 4499;
		}

		public void WriteRecurrence(IRecurrence recurrence, DateFormat dateFormat)
		{
			// The type is resolved before Recurrence is opened, so a Regeneration exception leaves
			// the buffer untouched.
			var recurrenceType = GetRecurrenceType(recurrence);
			if (string.IsNullOrEmpty(recurrenceType))
			{
				return;
			}

			OpenElement("Recurrence");
			// The finally block closes Recurrence even if a pattern writer throws, so the element
			// stack stays balanced for the caller.
			try
			{
                WriteStringValue(recurrenceType, "RecurrenceType");

			    if (recurrence.HasEnd)
			    {
			        // An occurrence count wins: Until is written only when there is no count, an
			        // end date exists and that date is not infinite.
			        if (recurrence.NumberOfOccurrences.HasValue)
			        {
			            WriteStringValue(recurrence.NumberOfOccurrences.Value.ToString(), "Occurrences");
			        }

			        if (!recurrence.NumberOfOccurrences.HasValue)
			        {
			            if (recurrence.EndDate.HasValue)
			            {
			                if (!IsInfinityDate(recurrence.EndDate.Value))
			                {
			                    var endDateInFormat = dateFormat == DateFormat.Eas ? ProtocolUtils.GetEasDateZulu(recurrence.EndDate.Value) : ProtocolUtils.GetVersitDateZulu(recurrence.EndDate.Value);
			                    WriteStringValue(endDateInFormat, "Until");
			                }
			            }
			        }
			    }

			    if (recurrence.IsInterval)
			    {
			        WriteStringValue(recurrence.Interval.ToString(), "Interval");
			    }
				
			    // Daily adds nothing beyond type, end and interval, and types not listed add no
			    // pattern fields.
			    switch (recurrence.RecurrenceType)
				{
					case RecurrenceType.Daily:
						break;
					case RecurrenceType.Weekly:
						WriteWeeklyPattern(recurrence);
						break;
					case RecurrenceType.Monthly:
						WriteMonthlyPattern(recurrence);
						break;
					case RecurrenceType.MonthlyRelative:
						WriteRelativeMonthlyPattern(recurrence);
						break;
					case RecurrenceType.Yearly:
						WriteYearlyPattern(recurrence);
						break;
					case RecurrenceType.YearlyRelative:
						WriteRelativeYearlyPattern(recurrence);
						break;
				}

			}
			finally
			{
				CloseElement();
			}
		}

		#endregion
	}
}
