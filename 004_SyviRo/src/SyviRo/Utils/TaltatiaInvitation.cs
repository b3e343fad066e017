/*
 * Builds iCalendar (ICS) invitation text from a mail message. The TaltatiaInvitationMail
 * constructor copies the recipients, sender, subject and body of a given MailMessage into one
 * TaltatiaInvitationEvent, together with its attendees, organizer and alarm. GetCalendarICSString
 * then writes the VCALENDAR wrapper and picks METHOD and UID from directives in the xtag string.
 * It asks each event to append its VEVENT block, and each event in turn asks the organizer, every
 * attendee and the alarm to append their lines. All pieces write into one shared StringBuilder, so
 * the call order fixes the line order of the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;

namespace SyviRo.Utils
{
    public class TaltatiaInvitationMail : MailMessage
    {
        /// <summary>
        /// Directive string read by GetCalendarICSString and handed down to events and attendees.
        /// It is rewritten when a PUBLISH id is generated, and Xtag exposes the current value.
        /// </summary>
        private string xtag;
        public List<TaltatiaInvitationEvent> InvitationEvents { get; set; }

        public string Xtag => xtag;

        /// <summary>
        /// Only the To, CC, Bcc, From, Body and Subject of emassage are read. From must be
        /// non-null, or reading its Address throws. After construction InvitationEvents holds
        /// exactly one event.
        /// </summary>
        public TaltatiaInvitationMail(MailMessage emassage, DateTime dtStart,
            DateTime dtEnd, bool allDay, string eventLocation, int eventPriority, int status, int alarmInterval, string alarmDescription, int alarmIntervalType, string _xTag)
        {
            xtag = _xTag;

            InvitationEvents = new List<TaltatiaInvitationEvent>();
            // The alarmIntervalType number is cast to the trigger enum without any check.
            TaltatiaInvitationEvent ie = new TaltatiaInvitationEvent
            {
                Alarm = new TaltatiaInvitationEventAlarm
                {
                    Duration = alarmInterval,
                    Description = alarmDescription,
                    TriggerType = (TaltatiaAlarmTriggerType)alarmIntervalType
                },
                Attendees = new List<TaltatiaInvitationAttendee>()
            };

            // Recipients from To, then CC, then Bcc all become attendees in that order. A
            // recipient without a display name is named by the part of the address before the @
            // sign.
            foreach (MailAddress ma in emassage.To)
            {
                TaltatiaInvitationAttendee attendee = new TaltatiaInvitationAttendee
                {
                    AttendeeName = string.IsNullOrEmpty(ma.DisplayName) ? ma.User : ma.DisplayName,
                    AttendeeMailTo = ma.Address
                };
                ie.Attendees.Add(attendee);
            }

            foreach (MailAddress ma in emassage.CC)
            {
                TaltatiaInvitationAttendee attendee = new TaltatiaInvitationAttendee
                {
                    AttendeeName = string.IsNullOrEmpty(ma.DisplayName) ? ma.User : ma.DisplayName,
                    AttendeeMailTo = ma.Address
                };
                ie.Attendees.Add(attendee);
            }


            foreach (MailAddress ma in emassage.Bcc)
            {
                TaltatiaInvitationAttendee attendee = new TaltatiaInvitationAttendee
                {
                    AttendeeName = string.IsNullOrEmpty(ma.DisplayName) ? ma.User : ma.DisplayName,
                    AttendeeMailTo = ma.Address
                };
                ie.Attendees.Add(attendee);
            }

            ie.Organizer = new TaltatiaInvitationOrganizer
            {
                OrganizerMailTo = emassage.From.Address,
                OrganizerName = string.IsNullOrEmpty(emassage.From.DisplayName) ? emassage.From.User : emassage.From.DisplayName
            };
            ie.Description = emassage.Body;
            ie.Summary = emassage.Subject;
            ie.DTEnd = dtEnd;
            ie.DTStart = dtStart;
            ie.IsAllDay = allDay;
            ie.Location = eventLocation;
            // Maps the caller's priority code: 0 gives 5, 1 gives 0, and any other value gives 10.
            ie.Priority = eventPriority == 0 ? 5 : (eventPriority == 1) ? 0 : 10;

            // Status codes 10, 20, 30 and 40 select Free, Tentative, Busy and OutOfTheOffice. Any
            // other code leaves the field's default of Busy.
            switch (status)
            {
                case 10:
                    ie.Status = TaltatiaInvitationStatus.Free;
                    break;
                case 20:
                    ie.Status = TaltatiaInvitationStatus.Tentative;
                    break;
                case 30:
                    ie.Status = TaltatiaInvitationStatus.Busy;
                    break;
                case 40:
                    ie.Status = TaltatiaInvitationStatus.OutOfTheOffice;
                    break;
            }
            InvitationEvents.Add(ie);
        }

        /// <summary>
        /// Returns the whole VCALENDAR text and reports through vuid the UID written into the
        /// events. Events are appended in list order between the header lines and END:VCALENDAR.
        /// </summary>
        public string GetCalendarICSString(out string vuid)
        {
            string vcalendar_name = xtag.GetDirective("CALENDAR_NAME");

            StringBuilder sw = new StringBuilder();
            sw.AppendLine("BEGIN:VCALENDAR");
            sw.AppendLine("PRODID:-//Microsoft Corporation//Outlook 16.0 MIMEDIR//EN");
            sw.AppendLine("VERSION:2.0");

            // NAME is written only when the CALENDAR_NAME directive yields a non-empty value.
            if (!string.IsNullOrEmpty(vcalendar_name)) sw.AppendLine("NAME:" + vcalendar_name);

            vuid = "";
            // Each flag tests only whether the marker text occurs in xtag, whatever its value. The
            // if-chain below gives cancel precedence over change, and change over publish.
            bool setCancelMethod = xtag.IndexOfOrdinal("#CANCEL_INVITATION_EVENT=") > -1;
            bool setChangeMethod = xtag.IndexOfOrdinal("#CHANGE_INVITATION_EVENT=") > -1;
            bool setPublishMethod = xtag.IndexOfOrdinal("#PUBLISH_INVITATION_EVENT=") > -1;

            if (setCancelMethod)
            {
                sw.AppendLine("METHOD:CANCEL");
                vuid = xtag.GetDirective("CANCEL_INVITATION_EVENT");
            }
            else if (setChangeMethod)
            {
                sw.AppendLine("METHOD:REQUEST");
                vuid = xtag.GetDirective("CHANGE_INVITATION_EVENT");
            }
            else if (setPublishMethod)
            {
                sw.AppendLine("METHOD:PUBLISH");
                vuid = xtag.GetDirective("PUBLISH_INVITATION_EVENT");
                // The value GENERATE asks for a fresh id: a new GUID with hyphens removed becomes
                // the UID. The marker in xtag is then replaced by a directive built from that id,
                // so Xtag afterwards carries it. The replacement matches only the exact text,
                // including the trailing semicolon.
                if (vuid == "GENERATE")
                {
                    vuid = Guid.NewGuid().ToStringInvariant().Replace("-", "");
                    xtag = xtag.Replace("#PUBLISH_INVITATION_EVENT=GENERATE;", StringExtensions.ToDirective(vuid, "PUBLISH_INVITATION_EVENT"));
                }
            }
            else
            {
                // Without any directive marker the invitation is a new request, so each such call
                // produces a new UID.
                vuid = Guid.NewGuid().ToStringInvariant().Replace("-", "");
                sw.AppendLine("METHOD:REQUEST");
            }

            sw.AppendLine("X-MS-OLK-FORCEINSPECTOROPEN:TRUE");

            foreach (TaltatiaInvitationEvent ev in InvitationEvents)
            {
                // The cancel and change flags are passed on so each event can choose its SEQUENCE
                // and STATUS lines.
                ev.GetInvitationICSString(sw, Body, vuid, setCancelMethod, setChangeMethod, xtag);
            };

            sw.AppendLine("END:VCALENDAR");
            return sw.ToString();
        }
    }

    /// <summary>
    /// One VEVENT. The field initializers default to priority 5, status Busy, language cs and a
    /// timed rather than all-day event.
    /// </summary>
    public class TaltatiaInvitationEvent
    {
        public string Description { get; set; }
        public DateTime DTStart { get; set; }
        public DateTime DTEnd { get; set; }
        public int Priority = 5;
        public TaltatiaInvitationOrganizer Organizer { get; set; }
        public List<TaltatiaInvitationAttendee> Attendees { get; set; }
        public TaltatiaInvitationStatus Status = TaltatiaInvitationStatus.Busy;
        public string Language = "cs";
        public string Location { get; set; }
        public string Summary { get; set; }
        public TaltatiaInvitationEventAlarm Alarm { get; set; }

        public bool IsAllDay = false;

        /// <summary>
        /// Appends one VEVENT block to sw. CREATED, DTSTAMP and LAST-MODIFIED use the current time,
        /// so calls made at different seconds give different text.
        /// </summary>
        public void GetInvitationICSString(StringBuilder sw, string sbody, string vuid, bool isCancelled, bool isChanged, string xtag)
        {
            sw.AppendLine("BEGIN:VEVENT");
            sw.Append("CREATED:");
            sw.Append(ConvertToVCalendarDateString(DateTime.Now));
            sw.AppendLine();

            string color = xtag.GetDirective("COLOR");
            if (!string.IsNullOrEmpty(color)) sw.AppendLine("COLOR:" + color);

            sw.AppendLine("DESCRIPTION:" + EscapeText(Description));

            // Hyphens are stripped here too, so an id taken from a CANCEL or CHANGE directive is
            // written in the same form as a generated one.
            sw.AppendLine("UID:" + vuid.Replace("-", ""));

            // All-day events get DATE values from the helper, and timed events get UTC date-times.
            if (IsAllDay)
            {
                ConvertToVCalendarAllDayString(sw, DTStart, DTEnd);
            }
            else
            {
                sw.Append("DTSTART:");
                sw.Append(ConvertToVCalendarDateString(DTStart));
                sw.AppendLine();
                sw.Append("DTEND:");
                sw.Append(ConvertToVCalendarDateString(DTEnd));
                sw.AppendLine();
                sw.Append("DTSTAMP:");
                sw.Append(ConvertToVCalendarDateString(DateTime.Now));
                sw.AppendLine();
                sw.Append("LAST-MODIFIED:");
                sw.Append(ConvertToVCalendarDateString(DateTime.Now));
            }

            // The timed branch leaves the LAST-MODIFIED line open, and this line ends it. The
            // all-day helper already ends each of its lines.
            if (!IsAllDay) sw.AppendLine();
            if (Organizer != null) Organizer.GetOrganizerICSString(sw);
            if (Attendees != null)
            {
                foreach (TaltatiaInvitationAttendee att in Attendees)
                {
                    att.GetAttendeeICSString(sw, xtag);
                }
            }

            // New and published events get sequence 0. Cancelled or changed ones get 1, so clients
            // treat them as an update of the event with the same UID.
            if (!isCancelled && !isChanged) sw.AppendLine("SEQUENCE:0"); else sw.AppendLine("SEQUENCE:1");
            sw.AppendLine("LOCATION:" + Location);
            sw.Append("SUMMARY;");
            sw.AppendFormat("LANGUAGE={0}:{1}", Language, Summary);
            sw.AppendLine();
            sw.AppendLine("PRIORITY:" + Priority.ToString());
            // A STATUS line appears only for a cancellation.
            if (isCancelled)
            {
                sw.AppendLine("STATUS:CANCELLED");
            }
            sw.AppendLine("TRANSP:TRANSPARENT");
            // Maps Status to the Outlook busy-status property; Busy and any unlisted value fall
            // through to BUSY.
            switch (Status)
            {
                case TaltatiaInvitationStatus.OutOfTheOffice:
                    sw.AppendLine("X-MICROSOFT-CDO-BUSYSTATUS:OOF");
                    break;
                case TaltatiaInvitationStatus.Free:
                    sw.AppendLine("X-MICROSOFT-CDO-BUSYSTATUS:FREE");
                    break;
                case TaltatiaInvitationStatus.Tentative:
                    sw.AppendLine("X-MICROSOFT-CDO-BUSYSTATUS:TENTATIVE");
                    break;
                default:
                    sw.AppendLine("X-MICROSOFT-CDO-BUSYSTATUS:BUSY");
                    break;
            }
            sw.AppendLine("X-MICROSOFT-CDO-IMPORTANCE:1");
            sw.AppendLine("X-MICROSOFT-DISALLOW-COUNTER:FALSE");

            sw.AppendLine("X-MS-OLK-APPTLASTSEQUENCE:1");
            sw.AppendLine("X-MS-OLK-AUTOFILLLOCATION:TRUE");
            sw.AppendLine("X-MS-OLK-CONFTYPE:0");

            // The mail constructor always sets Alarm, so this 15-minute default applies only to
            // events built elsewhere or whose Alarm was cleared. The default is stored back on the
            // event.
            if (Alarm == null) Alarm = new TaltatiaInvitationEventAlarm { Description = "Reminder", Duration = 15, TriggerType = TaltatiaAlarmTriggerType.Minutes };

            Alarm.GetAlarmICSString(sw);
            sw.AppendLine("END:VEVENT");
        }

        /// <summary>
        /// Converts to UTC and formats as yyyyMMddTHHmmssZ, with month, day and time parts padded
        /// to two digits. ToUniversalTime treats a DateTime of Unspecified kind as local. For
        /// example, 09:05:03 UTC gives the time part T090503Z.
        /// </summary>
        public static string ConvertToVCalendarDateString(DateTime d)
        {
            d = d.ToUniversalTime();
            return string.Format("{0}{1}{2}T{3}{4}{5}Z",
              d.Year.ToString(), d.Month.ToString("D2"), d.Day.ToString("D2"),
              d.Hour.ToString("D2"), d.Minute.ToString("D2"), d.Second.ToString("D2"));
        }

        /// <summary>
        /// Writes DTSTART, DTSTAMP, LAST-MODIFIED and DTEND for an all-day event, each on its own
        /// line. The start and end dates are used as given, without UTC conversion, while the
        /// stamps use UTC. The end moves one day later because a DATE-valued DTEND is exclusive in
        /// iCalendar, so an event that starts and ends on the same day is written as ending the
        /// next day.
        /// </summary>
        public static void ConvertToVCalendarAllDayString(StringBuilder sw, DateTime dStart, DateTime dEnd)
        {
            dEnd = dEnd.AddDays(1);
            sw.AppendFormat("DTSTART;VALUE=DATE:{0}{1}{2}", dStart.Year.ToString(), dStart.Month.ToString("D2"), dStart.Day.ToString("D2"));
            sw.AppendLine();
            sw.AppendFormat("DTSTAMP:{0}", ConvertToVCalendarDateString(DateTime.Now));
            sw.AppendLine();
            sw.AppendFormat("LAST-MODIFIED:{0}", ConvertToVCalendarDateString(DateTime.Now));
            sw.AppendLine();
            sw.AppendFormat("DTEND;VALUE=DATE:{0}{1}{2}", dEnd.Year.ToString(), dEnd.Month.ToString("D2"), dEnd.Day.ToString("D2"));
            sw.AppendLine();
        }

        /// <summary>
        /// Escapes text for an ICS value. Backslashes are escaped first so the escapes added later
        /// are not doubled; semicolons and commas come next. CRLF is handled before lone CR and LF
        /// so it becomes one \n rather than two. For example, a;b followed by CRLF and c becomes
        /// a\;b\nc. Null or empty text is returned unchanged.
        /// </summary>
        private static string EscapeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return text.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
                .Replace("\r\n", "\\n").Replace("\r", "\\n").Replace("\n", "\\n");
        }
    }

    public class TaltatiaInvitationOrganizer
    {
        public string OrganizerName { get; set; }
        public string OrganizerMailTo { get; set; }

        /// <summary>
        /// Writes ORGANIZER with a quoted CN, which falls back to the mail address when the name is
        /// empty, followed by the address as MAILTO.
        /// </summary>
        public void GetOrganizerICSString(StringBuilder sw)
        {
            sw.Append("ORGANIZER;");
            sw.AppendFormat("CN=\"{0}\":MAILTO:{1}", string.IsNullOrEmpty(OrganizerName) ? OrganizerMailTo : OrganizerName, OrganizerMailTo);
            sw.AppendLine();
        }
    }

    public class TaltatiaInvitationAttendee
    {
        /// <summary>
        /// UNDEFINED, the default, writes no ROLE parameter.
        /// </summary>
        public TaltatiaInvitationEventRole AttendeeRole = TaltatiaInvitationEventRole.UNDEFINED;
        public string AttendeeName { get; set; }
        public string AttendeeMailTo { get; set; }

        /// <summary>
        /// Writes one ATTENDEE line in this order: a quoted CN (the address when there is no name),
        /// an optional ROLE, an optional PARTSTAT taken from xtag's ACCEPTED, TENTATIVE and
        /// DECLINED directives, and then the mailto address.
        /// </summary>
        public void GetAttendeeICSString(StringBuilder sw, string xtag)
        {
            sw.Append("ATTENDEE;");
            sw.AppendFormat("CN=\"{0}\"", string.IsNullOrEmpty(AttendeeName) ? AttendeeMailTo : AttendeeName);

            switch(AttendeeRole)
            {
                case TaltatiaInvitationEventRole.NON_PARTICIPANT:
                    sw.Append(";ROLE=NON-PARTICIPANT");
                    break;
                case TaltatiaInvitationEventRole.OPT_PARTICIPAN:
                    sw.Append(";ROLE=OPT-PARTICIPANT");
                    break;
                case TaltatiaInvitationEventRole.REQ_PARTICIPANT:
                    sw.Append(";ROLE=REQ-PARTICIPANT");
                    break;
            }

            bool envelopeAccepted = addressInDir(xtag.GetDirective("ACCEPTED"));
            bool envelopeTentative = addressInDir(xtag.GetDirective("TENTATIVE"));
            bool envelopeDenied = addressInDir(xtag.GetDirective("DECLINED"));

            string partStatus = "";

            // Precedence is accepted, then declined, then tentative, so an address listed under
            // both ACCEPTED and DECLINED is written as ACCEPTED. An address in none of the lists
            // gets no PARTSTAT.
            if (envelopeAccepted)
                partStatus = ";PARTSTAT=ACCEPTED";
            else if (envelopeDenied)
                partStatus = ";PARTSTAT=DECLINED";
            else if (envelopeTentative)
                partStatus = ";PARTSTAT=TENTATIVE";

            if (!string.IsNullOrEmpty(partStatus))
            {
                sw.Append(partStatus);
            }
                                            
            sw.AppendFormat(":mailto:{0}", AttendeeMailTo);
            sw.AppendLine();
        }

        /// <summary>
        /// Reports whether this attendee's address is one of the semicolon-separated entries of
        /// directive, ignoring empty entries. The match is exact and case-sensitive, so surrounding
        /// spaces or different letter case make it fail. A null or empty directive gives false.
        /// </summary>
        private bool addressInDir(string directive)
        {
            bool found = false;

            if(!string.IsNullOrEmpty(directive))
            {
                var addresses = directive.Split(";", StringSplitOptions.RemoveEmptyEntries);
                if (addresses.Contains(AttendeeMailTo))  found = true;
            }

            return found;
        }
    }

    public class TaltatiaInvitationEventAlarm
    {
        public int Duration { get; set; }
        public string Description { get; set; }
        public TaltatiaAlarmTriggerType TriggerType = TaltatiaAlarmTriggerType.Minutes;

        /// <summary>
        /// Writes a VALARM whose TRIGGER is a negative duration, meaning before the event start.
        /// Duration 15 with Minutes gives -PT15M, 2 with Days gives -P2D, and 1 with Hours gives
        /// -PT1H. An empty Description is written as Reminder.
        /// </summary>
        public void GetAlarmICSString(StringBuilder sw)
        {
            sw.AppendLine("BEGIN:VALARM");
            sw.Append("TRIGGER:-");

            switch (TriggerType)
            {
                case TaltatiaAlarmTriggerType.Days:
                    sw.AppendFormat("P{0}D", Duration);
                    break;
                case TaltatiaAlarmTriggerType.Hours:
                    sw.AppendFormat("PT{0}H", Duration);
                    break;
                case TaltatiaAlarmTriggerType.Minutes:
                    sw.AppendFormat("PT{0}M", Duration);
                    break;
            }

            sw.AppendLine();
            sw.AppendLine("ACTION:DISPLAY");
            sw.Append("DESCRIPTION:");
            sw.Append(string.IsNullOrEmpty(Description) ? "Reminder" : Description);
            sw.AppendLine();
            sw.AppendLine("END:VALARM");
        }
    }
}
