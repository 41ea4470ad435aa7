/*
 * Holds a user's out-of-office settings in one object fixed at construction: every property is
 * get-only and set from the constructor's arguments.
 */
using System;
using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex
{
    /// <summary>
    /// A user's out-of-office reply as read from the source.
    /// </summary>
    public class AutoResponderConfig
    {
        public enum ResponderMode
        {
            MODE_NORMAL, MODE_AUTO_REPLY
        }

        public AutoResponderConfig(ResponderMode mode, int respondPeriod, DateTime? from, DateTime? to, bool forward, string subject,
            string message, List<string> forwardRecipients)
        {
            Mode = mode;
            RespondPeriod = respondPeriod;
            From = from;
            To = to;
            Forward = forward;
            Subject = subject;
            Message = message;
            // The recipient list is stored as the reference given, so later changes to that list
            // show through this object.
            ForwardRecipients = forwardRecipients;
        }

        public ResponderMode Mode { get; }
        public int RespondPeriod { get; }
        public DateTime? From { get; }
        public DateTime? To { get; }
        public bool Forward { get; }
        public string Subject { get; }
        public string Message { get; }
        public List<string> ForwardRecipients { get; }
    }
}
