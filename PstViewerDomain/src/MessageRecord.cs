/*
 * Represents one mail-store item as a bindable record: stored fields, change notification for the
 * two UI flags IsSelected and IsRead, and display strings computed on each read. Five detail
 * getters, for contacts, appointments, tasks, notes and journal entries, each hand the shared
 * ItemPropertiesJson to CategorySerializer with their own type. If that yields nothing and
 * Category names their kind, they build details from the message's own subject, sender, dates and
 * body instead, then cache the result. Other properties raise no notification, so a bound view of
 * them does not refresh when they change.
 */
using System;
using System.ComponentModel;

namespace PstViewer.Domain
{
    public sealed class MessageRecord : INotifyPropertyChanged
    {
        private bool _isRead;
        private bool _isSelected;
        /// <summary>
        /// A null cache means nothing has been found yet, so a getter that finds nothing runs its
        /// JSON and category checks again on every read.
        /// </summary>
        private ContactItemDetails? _contactDetails;
        private AppointmentItemDetails? _appointmentDetails;
        private TaskItemDetails? _taskDetails;
        private NoteItemDetails? _noteDetails;
        private JournalItemDetails? _journalDetails;

        /// <summary>
        /// Raised when IsSelected or IsRead changes.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Transient selection state for the UI.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the current value raises nothing, so repeated assignments do not notify
                // listeners.
                if (_isSelected == value)
                {
                    return;
                }
                // The field is set before the event is raised, so handlers that read IsSelected
                // see the new value.
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public long Id { get; set; }
        public string SourceId { get; set; } = null!;
        public string FolderKey { get; set; } = null!;
        public string FolderPath { get; set; } = null!;
        public string? EntryId { get; set; }
        public string? StoreEntryId { get; set; }
        public string ItemClass { get; set; } = null!;
        public string Category { get; set; } = null!;
        public string? Subject { get; set; }
        public string? FromName { get; set; }
        public string? FromAddress { get; set; }
        public string? ToLine { get; set; }
        public string? CcLine { get; set; }
        public string? BccLine { get; set; }
        public DateTime? SentUtc { get; set; }
        public DateTime? ReceivedUtc { get; set; }
        public string? BodyText { get; set; }
        public string? BodyTextPath { get; set; }
        public string? BodyHtmlPath { get; set; }
        public string? Headers { get; set; }
        public string? PreservedHash { get; set; }
        public string? MimeContent { get; set; }
        public string? RtfContent { get; set; }
        public string? InternetMessageId { get; set; }
        public string? InReplyTo { get; set; }
        public string? ReferencesHeader { get; set; }
        public string? ConversationTopic { get; set; }
        public string? ConversationIndex { get; set; }
        public int Importance { get; set; }
        public int Sensitivity { get; set; }
        /// <summary>
        /// Current read state.
        /// </summary>
        public bool IsRead
        {
            get => _isRead;
            set
            {
                // Same guard as IsSelected: no event when the value does not change.
                if (_isRead == value)
                {
                    return;
                }
                // Stored before notifying so handlers read the new state; WasReadInSource is
                // separate and never changed by this setter.
                _isRead = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRead)));
            }
        }

        /// <summary>
        /// Read state as reported by the source file.
        /// </summary>
        public bool WasReadInSource { get; set; }
        public long SizeBytes { get; set; }
        public bool HasAttachments { get; set; }
        public int AttachmentCount { get; set; }
        /// <summary>
        /// Defaults to Unreviewed because that member is 0.
        /// </summary>
        public ReviewState ReviewState { get; set; }
        public bool IsBookmarked { get; set; }
        public string? Tags { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// The same string feeds all five detail getters; each one asks CategorySerializer for a
        /// different type.
        /// </summary>
        public string? ItemPropertiesJson { get; set; }

        public ContactItemDetails? ContactDetails
        {
            get
            {
                // A cached value wins, including one given through the setter, which is then never
                // read from JSON.
                if (_contactDetails is not null)
                {
                    return _contactDetails;
                }
                if (!string.IsNullOrWhiteSpace(ItemPropertiesJson))
                {
                    _contactDetails = CategorySerializer.FromJson<ContactItemDetails>(ItemPropertiesJson);
                }
                // Built only when nothing came from JSON and Category is "Contacts", ignoring
                // case; FullName takes Subject before FromName.
                if (_contactDetails is null && string.Equals(Category, "Contacts", StringComparison.OrdinalIgnoreCase))
                {
                    _contactDetails = new ContactItemDetails
                    {
                        FullName = Subject ?? FromName,
                        GivenName = FromName,
                        Email1Address = FromAddress,
                        Notes = BodyText
                    };
                }
                return _contactDetails;
            }
            // Replaces the cache; assigning null makes the next read resolve it again.
            set => _contactDetails = value;
        }

        public AppointmentItemDetails? AppointmentDetails
        {
            get
            {
                if (_appointmentDetails is not null)
                {
                    return _appointmentDetails;
                }
                if (!string.IsNullOrWhiteSpace(ItemPropertiesJson))
                {
                    _appointmentDetails = CategorySerializer.FromJson<AppointmentItemDetails>(ItemPropertiesJson);
                }
                if (_appointmentDetails is null && string.Equals(Category, "Calendar", StringComparison.OrdinalIgnoreCase))
                {
                    // Start prefers ReceivedUtc over SentUtc, and the end is always one hour
                    // later: a start at 09:00 UTC ends at 10:00 UTC. With neither date every time
                    // field is null, yet DurationText is still "1 hour".
                    var start = ReceivedUtc ?? SentUtc;
                    _appointmentDetails = new AppointmentItemDetails
                    {
                        Subject = Subject,
                        StartUtc = start,
                        EndUtc = start?.AddHours(1),
                        StartLocalDisplay = start?.ToLocalTime().ToString("dd MMM yyyy HH:mm"),
                        EndLocalDisplay = start?.AddHours(1).ToLocalTime().ToString("dd MMM yyyy HH:mm"),
                        DurationText = "1 hour",
                        OrganizerName = FromName,
                        OrganizerEmail = FromAddress,
                        RequiredAttendees = ToLine,
                        Description = BodyText
                    };
                }
                return _appointmentDetails;
            }
            // Replaces the cache; null makes the next read resolve it again.
            set => _appointmentDetails = value;
        }

        public TaskItemDetails? TaskDetails
        {
            get
            {
                if (_taskDetails is not null)
                {
                    return _taskDetails;
                }
                if (!string.IsNullOrWhiteSpace(ItemPropertiesJson))
                {
                    _taskDetails = CategorySerializer.FromJson<TaskItemDetails>(ItemPropertiesJson);
                }
                if (_taskDetails is null && string.Equals(Category, "Tasks", StringComparison.OrdinalIgnoreCase))
                {
                    // The due date comes from ReceivedUtc, else SentUtc, and Status is always "Not
                    // Started" in details built here.
                    var due = ReceivedUtc ?? SentUtc;
                    _taskDetails = new TaskItemDetails
                    {
                        Subject = Subject,
                        DueDateUtc = due,
                        DueDateDisplay = due?.ToLocalTime().ToString("dd MMM yyyy"),
                        Status = "Not Started",
                        Owner = FromName,
                        Description = BodyText
                    };
                }
                return _taskDetails;
            }
            set => _taskDetails = value;
        }

        public NoteItemDetails? NoteDetails
        {
            get
            {
                if (_noteDetails is not null)
                {
                    return _noteDetails;
                }
                if (!string.IsNullOrWhiteSpace(ItemPropertiesJson))
                {
                    _noteDetails = CategorySerializer.FromJson<NoteItemDetails>(ItemPropertiesJson);
                }
                if (_noteDetails is null && string.Equals(Category, "Notes", StringComparison.OrdinalIgnoreCase))
                {
                    // The creation time prefers ReceivedUtc over SentUtc; its display uses the
                    // machine's local time.
                    var created = ReceivedUtc ?? SentUtc;
                    _noteDetails = new NoteItemDetails
                    {
                        Subject = Subject,
                        BodyText = BodyText,
                        CreatedUtc = created,
                        CreatedDisplay = created?.ToLocalTime().ToString("dd MMM yyyy HH:mm")
                    };
                }
                return _noteDetails;
            }
            set => _noteDetails = value;
        }

        public JournalItemDetails? JournalDetails
        {
            get
            {
                if (_journalDetails is not null)
                {
                    return _journalDetails;
                }
                if (!string.IsNullOrWhiteSpace(ItemPropertiesJson))
                {
                    _journalDetails = CategorySerializer.FromJson<JournalItemDetails>(ItemPropertiesJson);
                }
                if (_journalDetails is null && string.Equals(Category, "Journal", StringComparison.OrdinalIgnoreCase))
                {
                    // The start prefers ReceivedUtc over SentUtc; the sender name becomes
                    // ContactName.
                    var start = ReceivedUtc ?? SentUtc;
                    _journalDetails = new JournalItemDetails
                    {
                        Subject = Subject,
                        ContactName = FromName,
                        StartUtc = start,
                        StartDisplay = start?.ToLocalTime().ToString("dd MMM yyyy HH:mm"),
                        Description = BodyText
                    };
                }
                return _journalDetails;
            }
            set => _journalDetails = value;
        }

        public string DateDisplay
        {
            get
            {
                // ReceivedUtc wins over SentUtc; with neither the result is an empty string.
                var date = ReceivedUtc ?? SentUtc;
                return date.HasValue ? date.Value.ToLocalTime().ToString("dd MMM yyyy HH:mm") : string.Empty;
            }
        }

        /// <summary>
        /// Removes date-like text and weekday names from the subject and tidies the punctuation
        /// they leave. This is recomputed on every read with nothing cached.
        /// </summary>
        public string SubjectDisplay
        {
            get
            {
                var subject = Subject ?? string.Empty;
                // Numeric dates such as "12/03/2024" or "1-2-24"; the digit lookarounds stop
                // matches inside longer numbers, so "123/4/56" stays.
                subject = System.Text.RegularExpressions.Regex.Replace(subject, @"(?<!\d)\d{1,2}\s*[-/.]\s*\d{1,2}\s*[-/.]\s*\d{2,4}(?!\d)", string.Empty, System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                // Day, month name, year, such as "5 Mar 2024" or "05-March-24", ignoring case.
                subject = System.Text.RegularExpressions.Regex.Replace(subject, @"(?<!\w)\d{1,2}\s*[-/. ]\s*(?:Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|Jun(?:e)?|Jul(?:y)?|Aug(?:ust)?|Sep(?:t(?:ember)?)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?)\s*[-/. ,]\s*\d{2,4}(?!\d)", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                // Only full weekday names go; "Mon" stays.
                subject = System.Text.RegularExpressions.Regex.Replace(subject, @"\b(?:Monday|Tuesday|Wednesday|Thursday|Friday|Saturday|Sunday)\b", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                // Empty brackets left by the steps above: "Minutes (12/03/2024)" becomes "Minutes
                // ()", then "Minutes ", and is trimmed to "Minutes".
                subject = System.Text.RegularExpressions.Regex.Replace(subject, @"\(\s*\)", string.Empty);
                // Removes space before a comma, semicolon, colon or closing bracket: "Agenda ,
                // notes" becomes "Agenda, notes".
                subject = System.Text.RegularExpressions.Regex.Replace(subject, @"\s+([,;:)])", "$1");
                // Merges a separator followed by a comma or semicolon: "Call: , agenda" becomes
                // "Call: agenda".
                subject = System.Text.RegularExpressions.Regex.Replace(subject, @"([:;,])\s*[,;]\s*", "$1 ");
                // Drops trailing spaces, commas, semicolons, colons and hyphens, so "Report -"
                // becomes "Report".
                subject = System.Text.RegularExpressions.Regex.Replace(subject, @"[\s,;:\-]+$", string.Empty);
                subject = System.Text.RegularExpressions.Regex.Replace(subject, @"\s{2,}", " ").Trim();
                // A subject made only of removed text, such as "Monday", shows "(No subject)".
                return string.IsNullOrWhiteSpace(subject) ? "(No subject)" : subject;
            }
        }
        public string SizeDisplay => SizeFormatter.Format(SizeBytes);
        public string FromDisplay
        {
            get
            {
                var hasName = !string.IsNullOrWhiteSpace(FromName);
                var hasAddress = !string.IsNullOrWhiteSpace(FromAddress);
                if (hasName && hasAddress && !string.Equals(FromName!.Trim(), FromAddress!.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return FromName + " <" + FromAddress + ">";
                }
                if (hasName)
                {
                    return FromName!;
                }
                if (hasAddress)
                {
                    return FromAddress!;
                }
                return "(Unknown sender)";
            }
        }
    }
}
