/*
 * Builds one record of a mail transaction from tab-separated log lines that share a GUID: the
 * constructor parses the first line seen, and process2ndLogEntry folds in each later line with
 * that GUID. Column 1 picks the engine (5 for SMTP; 1, 2 or 4 for the transaction engine). Column
 * 2 says whether the line records receipt (1) or processing (2), so each line sets a received or
 * processed flag for its engine. isComplete reads those flags to decide when the record is
 * finished. CompareTo orders records by GUID for lookup, and the comparer class at the end orders
 * finished records by processed time.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace SelraNix.ML.MEDashBoardPlugin
{
    [Serializable]
    public class MTALogEntry : System.IComparable
    {
        private const System.String CATEGORY = "MEDashBoardPlugin";

        /// <summary>
        /// Set to SMTP or TRNS by the constructor; a later line from engine 1, 2 or 4 switches it
        /// to TRNS, while a later SMTP line leaves it as it is.
        /// </summary>
        private LogEntryEngineID m_engineid;
        /// <summary>
        /// These flags record which line types have been merged so far; only the constructor and
        /// process2ndLogEntry set them, and isComplete combines them.
        /// </summary>
        private bool m_received_smtp, m_processed_smtp;
        private bool m_received_full, m_processed_full;

        // these are initialized just so the compiler doesn't complain
        private LogEntryMessageType m_message_type = LogEntryMessageType.Information;

        // this field holds the type of the processed log entry, whether
        // it comes first or 2nd
        private LogEntryMessageType m_message_type2 = LogEntryMessageType.Information;

        private LogEntryMessageDirection m_message_direction = LogEntryMessageDirection.Inbound;

        private String m_description = "";

        /// <summary>
        /// Stays Guid.Empty until a line is parsed; CompareTo orders records by this value, so it
        /// is also the key the reader sorts and searches by.
        /// </summary>
        private Guid m_entryid = Guid.Empty;
        private DateTime m_processedtime = DateTime.MinValue;
        private DateTime m_receivedtime = DateTime.MinValue;
        private String m_sender = "";
        private String m_recipient = "";

        private String m_msgid = "";
        private String m_subject = "";

		/// <summary>
		/// All four default to true and change only through their properties below.
		/// </summary>
		private bool searchableSubject = true;
		private bool searchableMessageId = true;
		private bool searchableSender = true;
		private bool searchableRecipient = true;

        // Create a new object from a line captured by MECTL
        public MTALogEntry()
        {
        }

        public MTALogEntry(String line)
        {
            // Six mandatory tab-separated columns, then an optional seventh (recipient) and an
            // optional eighth and ninth that appear together (message ID and subject); every
            // column must be non-empty, and text after the ninth column is ignored because the
            // pattern has no end anchor.
            Regex r = new Regex(@"^([^\t]+)\t([^\t]+)\t([^\t]+)\t([^\t]+)\t([^\t]+)\t"
                + @"([^\t]+)(?:\t([^\t]+)){0,1}(?:\t([^\t]+)\t([^\t]+)){0,1}");

            Match m = r.Match(line);

            /*
             * Log entry format:
             *
             *  *) Engine ID
             *  *) Entry type (received/processed)
             *  *) GUID (UUID)
             *  *) Message type
             *  *) Received/Processed Time
             *  *) Sender/Description
             *  *) Recipient
             */

            if (m.Success)
            {
                // values[0] to values[8] follow the columns in order; an optional group that did
                // not match gives an empty string, so a line with only six columns leaves the
                // recipient in values[6] as "".
                List<String> values = new List<String>();

                for (int i = 1; i <= m.Groups.Count; ++i)
                {
                    values.Add(m.Groups[i].Value);
                }

                // A non-numeric first column makes Convert.ToInt32 throw a FormatException, which
                // leaves the constructor; the reader catches it, traces it and skips the line.
                int engineid = Convert.ToInt32(values[0]);

                // Only received lines carry sender, recipient and a received time; for example a
                // line starting "2\t1\t" gives an outbound TRNS receipt, and one starting "1\t1\t"
                // an inbound one.
                if (values[1] == "1")
                {
                    // received transaction
                    if (engineid == 5)
                    {
                        m_received_smtp = true;
                        m_message_direction = LogEntryMessageDirection.Inbound;
                    }
                    else if (engineid == 1)
                    {
                        m_received_full = true;
                        m_message_direction = LogEntryMessageDirection.Inbound;
                    }
                    else if ((engineid == 2)
                        || (engineid == 4))
                    {
                        m_received_full = true;
                        m_message_direction = LogEntryMessageDirection.Outbound;
                    }
                    else
                    {
                        // error condition
                        throw new Exception("error: unknown engine ID (" + engineid + ")");
                    }

                    // DateTime.Parse uses the current culture, so the time column must be in a
                    // form that culture accepts, or a FormatException leaves the constructor.
                    m_recipient = values[6];
                    m_sender = values[5];
                    m_receivedtime = DateTime.Parse(values[4]);
                }
                else if (values[1] == "2")
                {
                    // processed transaction
                    if (engineid == 5)
                    {
                        m_processed_smtp = true;
                    }
                    else if ((engineid == 1)
                        || (engineid == 2)
                        || (engineid == 4))
                    {
                        m_processed_full = true;
                    }
                    else
                    {
                        throw new Exception("error: unknown engine ID (" + engineid + ")");
                    }

                    // On a processed line, column 6 holds a description instead of a sender.
                    m_description = values[5];
                    m_processedtime = DateTime.Parse(values[4]);
                }
                else
                {
                    // most likely a result entry
                    throw new Exception("error: unknown log entry (" + values[1] + ")");
                }

            	// Guid's string constructor throws a FormatException on a malformed third column.
            	m_entryid = new Guid(values[2]); // without the format value

                // Codes 1 to 4 map to Information, Blocked, WhiteListed and Error; any other code
                // rejects the whole line.
                if (values[3] == "1")
                {
                    m_message_type = LogEntryMessageType.Information;
                }
                else if (values[3] == "2")
                {
                    m_message_type = LogEntryMessageType.Blocked;
                }
                else if (values[3] == "3")
                {
                    m_message_type = LogEntryMessageType.WhiteListed;
                }
                else if (values[3] == "4")
                {
                    m_message_type = LogEntryMessageType.Error;
                }
                else
                {
                    throw new Exception("invalid message type (" + values[3] + ")");
                }

                // a processed entry that comes first holds the type a 2nd processed entry would give
                if (values[1] == "2")
                {
                    // The copy makes MessageType2 hold the processed type even when no second
                    // processed line arrives, which the Blocked test in isComplete reads.
                    m_message_type2 = m_message_type;
                }

                // Maps 5 to SMTP and 1, 2 or 4 to TRNS.
                if (engineid == 5)
                {
                    m_engineid = LogEntryEngineID.SMTP;
                }
                else if ((engineid == 1)
                    || (engineid == 2)
                    || (engineid == 4))
                {
                    m_engineid = LogEntryEngineID.TRNS;

                    // extra values
                    if (m_received_full)
                    {
                        // Only a received TRNS line takes columns 8 and 9; a TRNS record that
                        // began with a processed line gets its message ID and subject later, from
                        // process2ndLogEntry.
                        m_msgid   = values[7];
                        m_subject = values[8];
                    }
                }
                else
                {
                    throw new Exception("error: unknown engine ID (" + engineid + ")");
                }
            }
            else
            {
                throw new Exception("error: MTALogEntry no regex match on '" + line + "'");
            }
        }

        // 2nd Phase of populating this object
        public void process2ndLogEntry(String line)
        {
            // Uses the same column layout as the constructor; the GUID column is not read here,
            // because the reader passes only lines whose GUID already matched this record.
            Regex r = new Regex(@"^([^\t]+)\t([^\t]+)\t([^\t]+)\t([^\t]+)\t([^\t]+)\t"
                + @"([^\t]+)(?:\t([^\t]+)){0,1}(?:\t([^\t]+)\t([^\t]+)){0,1}");

            Match m = r.Match(line);

            if (m.Success)
            {
                List<String> values = new List<String>();

                for (int i = 1; i <= m.Groups.Count; ++i)
                {
                    values.Add(m.Groups[i].Value);
                }

                int engineid = Convert.ToInt32(values[0]);
                int entrytype = Convert.ToInt32(values[1]);

                // A received line fills in sender and recipient; for TRNS it also fills in message
                // ID, subject and direction, whether it arrives first or second.
                if (entrytype == 1)
                {
                    if (engineid == 5)
                    {
                        m_received_smtp = true;
                        // The SMTP receive time always replaces any time stored so far.
                        m_receivedtime = DateTime.Parse(values[4]);
                    }
                    else if ((engineid == 1)
                            || (engineid == 2)
                            || (engineid == 4))
                    {
                        m_engineid = LogEntryEngineID.TRNS;
                        m_received_full = true;
                        m_message_direction = (engineid == 1) ? LogEntryMessageDirection.Inbound : LogEntryMessageDirection.Outbound;
                        m_msgid = values[7];
                        m_subject = values[8];

                        // So with the SMTP received line first, its time stays; with the TRNS line
                        // first, the later SMTP line overwrites the time.
                        if (m_received_smtp == false)
                        {
                            /*
                             * note: if we've received an SMTP entry
                             * we prefer it because the result is timed
                             * with LDA deliver taking into account, for
                             * example, possible DLP greylisting messages
                             */
                            m_receivedtime = DateTime.Parse(values[4]);
                        }
                    }
                    else
                    {
                        throw new Exception("error: unknown engine ID (" + engineid + ")");
                    }

                    // Sender and recipient come from whichever received line is merged last.
                    m_recipient = values[6];
                    m_sender = values[5];
                }
                else if (entrytype == 2)
                {
                    // The processed line's code goes only to m_message_type2, so MessageType keeps
                    // the type from the first line.
                    if (values[3] == "1")
                    {
                        m_message_type2 = LogEntryMessageType.Information;
                    }
                    else if (values[3] == "2")
                    {
                        m_message_type2 = LogEntryMessageType.Blocked;
                    }
                    else if (values[3] == "3")
                    {
                        m_message_type2 = LogEntryMessageType.WhiteListed;
                    }
                    else if (values[3] == "4")
                    {
                        m_message_type2 = LogEntryMessageType.Error;
                    }
                    else
                    {
                        throw new Exception("invalid message type (" + values[3] + ")");
                    }

                    m_processedtime = DateTime.Parse(values[4]);

                    if (engineid == 5)
                    {
                        m_processed_smtp = true;
                    }
                    else if ((engineid == 1)
                            || (engineid == 2)
                            || (engineid == 4))
                    {
                        // Any processed line from engine 1, 2 or 4 makes the record a TRNS record,
                        // even one that began as SMTP.
                        m_engineid = LogEntryEngineID.TRNS;
                        m_processed_full = true;
                    }
                    else
                    {
                        throw new Exception("error: unknown engine ID (" + engineid + ")");
                    }

                    m_description = values[5];
                }
                else
                {
                    // error condition
                    throw new Exception("error: unexpected column 2 value: " + entrytype);
                }
            }
            else
            {
                throw new Exception("error: process2ndLogEntry no regex match on '" + line + "'");
            }
        }

        // assumes there will always be a matching entry
        // in the transaction log
        public static Guid getGuid(string line, ref LogEntryStatus status)
        {
            // Skips column 1 and captures only column 2 (entry type) and column 3 (GUID), so a
            // line too short for the constructor can still yield a GUID.
            Regex r = new Regex(@"^(?:[^\t]+)\t([^\t]+)\t([^\t]+)");

            Match m = r.Match(line);

            if (m.Success)
            {
                List<String> values = new List<String>();

                for (int i = 1; i <= m.Groups.Count; ++i)
                {
                    values.Add(m.Groups[i].Value);
                }

                // Guid.Empty stands for both a non-matching line and an entry type other than 1 or
                // 2; status is written only on success and otherwise keeps the caller's value.
                if (values[0] == "1")
                {
                    status = LogEntryStatus.Recieved;
                }
                else if (values[0] == "2")
                {
                    status = LogEntryStatus.Processed;
                }
                else
                {
                    Trace.WriteLine("warning: unexpected log entry type", CATEGORY);
                    return Guid.Empty;
                }

                // A malformed GUID column throws a FormatException here instead of returning
                // Guid.Empty.
                return new Guid(values[1]);
            }
            else
            {
                Trace.WriteLine("warning: no regex match: '" + line + "'", CATEGORY);
                return Guid.Empty;
            }
        }

        public LogEntryEngineID EngineID
        {
            get { return m_engineid; }
        }

        public LogEntryMessageType MessageType
        {
            get { return m_message_type; }
        }

        public LogEntryMessageType MessageType2
        {
            get { return m_message_type2; }
        }

        public LogEntryMessageDirection MessageDirection
        {
            get { return m_message_direction; }
        }

        public String Description
        {
            get { return m_description; }
        }

        public System.Guid GUID
        {
            get { return m_entryid; }
            set { m_entryid = value; }
        }

        public String Sender
        {
            get { return m_sender; }
        }

        public String Recipient
        {
            get { return m_recipient; }
        }

        /// <summary>
        /// Ordering by GUID lets ArrayList.Sort in the reader keep records in GUID order for its
        /// binary search; obj must be an MTALogEntry, or the cast throws.
        /// </summary>
        public int CompareTo(Object obj)
        {
            MTALogEntry x = (MTALogEntry)obj;
            return m_entryid.CompareTo(x.GUID);
        }

        public DateTime ProcessedTime
        {
            get { return m_processedtime; }
        }

        public DateTime ReceivedTime
        {
            get { return m_receivedtime; }
        }

        public String Subject
        {
            get { return m_subject; }
        }

        public String MessageID
        {
            get { return m_msgid; }
        }

        // transaction has all fields that are generated by
        // the transaction engine
        public bool isComplete
        {
            get
            {
                // Example: TRNS received plus TRNS processed is complete whatever the type; SMTP
                // received plus SMTP processed is complete only when the processed type is
                // Blocked, and otherwise the record waits for the TRNS lines.
                return ((m_received_full == true)
                    && (m_processed_full == true))
                    || ((m_received_smtp == true)
                        && (m_processed_smtp == true)
                        && (m_message_type2 == LogEntryMessageType.Blocked));
            }
        }

	public bool SearchableSubject
	{
		get { return searchableSubject; }
		set { searchableSubject = value; }
	}

	public bool SearchableMessageId
	{
		get { return searchableMessageId; }
		set { searchableMessageId = value; }
	}

	public bool SearchableSender
	{
		get { return searchableSender; }
		set { searchableSender = value; }
	}

	public bool SearchableRecipient
	{
		get { return searchableRecipient; }
		set { searchableRecipient = value; }
	}
    }

    /// <summary>
    /// Orders records by ProcessedTime, which stays DateTime.MinValue if no processed line was
    /// merged, so such records sort first.
    /// </summary>
    public class MTALogEntryComparerByProcessedTime : IComparer
    {
        public int Compare(Object x, Object y)
        {
            MTALogEntry t_x = (MTALogEntry)x;
            MTALogEntry t_y = (MTALogEntry)y;

            return t_x.ProcessedTime.CompareTo(t_y.ProcessedTime);
        }
    }
}
