/*
 * Defines the per-type detail records for contact, appointment, task, note and journal items, each
 * a [DataContract] class whose stored state is its [DataMember] properties. The few computed
 * getters (DisplayInitials, TimeSummary, IsCompleted) carry no [DataMember], so they are not
 * written to JSON and are recomputed on every read from the stored fields. Property initializers
 * such as "Busy" or 15 apply when an object is built with new. DataContract deserialization skips
 * constructors, so a member missing from the JSON comes back as null, 0 or false rather than its
 * initializer value.
 */
using System;
using System.Runtime.Serialization;

namespace PstViewer.Domain
{
    /// <summary>
    /// Every string member starts as null despite the non-nullable type, so readers must expect
    /// null after construction or deserialization.
    /// </summary>
    [DataContract]
    public sealed class ContactItemDetails
    {
        /// <summary>
        /// FullName is read by DisplayInitials only when both GivenName and Surname are blank.
        /// </summary>
        [DataMember] public string FullName { get; set; } = null!;
        [DataMember] public string GivenName { get; set; } = null!;
        [DataMember] public string MiddleName { get; set; } = null!;
        [DataMember] public string Surname { get; set; } = null!;
        [DataMember] public string Suffix { get; set; } = null!;
        [DataMember] public string Nickname { get; set; } = null!;
        [DataMember] public string FileAs { get; set; } = null!;
        [DataMember] public string Company { get; set; } = null!;
        [DataMember] public string JobTitle { get; set; } = null!;
        [DataMember] public string Department { get; set; } = null!;
        [DataMember] public string OfficeLocation { get; set; } = null!;
        [DataMember] public string Profession { get; set; } = null!;
        [DataMember] public string ManagerName { get; set; } = null!;
        [DataMember] public string AssistantName { get; set; } = null!;
        [DataMember] public string Email1Address { get; set; } = null!;
        [DataMember] public string Email1DisplayName { get; set; } = null!;
        [DataMember] public string Email2Address { get; set; } = null!;
        [DataMember] public string Email2DisplayName { get; set; } = null!;
        [DataMember] public string Email3Address { get; set; } = null!;
        [DataMember] public string Email3DisplayName { get; set; } = null!;
        [DataMember] public string WebPage { get; set; } = null!;
        [DataMember] public string ImAddress { get; set; } = null!;
        [DataMember] public string BusinessPhone { get; set; } = null!;
        [DataMember] public string HomePhone { get; set; } = null!;
        [DataMember] public string MobilePhone { get; set; } = null!;
        [DataMember] public string BusinessFax { get; set; } = null!;
        [DataMember] public string HomeFax { get; set; } = null!;
        [DataMember] public string PrimaryPhone { get; set; } = null!;
        [DataMember] public string Pager { get; set; } = null!;
        [DataMember] public string BusinessAddress { get; set; } = null!;
        [DataMember] public string BusinessStreet { get; set; } = null!;
        [DataMember] public string BusinessCity { get; set; } = null!;
        [DataMember] public string BusinessState { get; set; } = null!;
        [DataMember] public string BusinessPostalCode { get; set; } = null!;
        [DataMember] public string BusinessCountry { get; set; } = null!;
        [DataMember] public string HomeAddress { get; set; } = null!;
        [DataMember] public string HomeStreet { get; set; } = null!;
        [DataMember] public string HomeCity { get; set; } = null!;
        [DataMember] public string HomeState { get; set; } = null!;
        [DataMember] public string HomePostalCode { get; set; } = null!;
        [DataMember] public string HomeCountry { get; set; } = null!;
        /// <summary>
        /// Null means the date is unset; nothing here turns a null into a placeholder.
        /// </summary>
        [DataMember] public DateTime? Birthday { get; set; }
        [DataMember] public DateTime? Anniversary { get; set; }
        [DataMember] public string SpouseName { get; set; } = null!;
        [DataMember] public string Notes { get; set; } = null!;
        [DataMember] public string Categories { get; set; } = null!;

        /// <summary>
        /// Uses the first letters of GivenName and Surname, upper-cased, so "anna" plus "lee" gives
        /// "AL". If both are blank, it falls back to FullName and then to a person glyph.
        /// </summary>
        public string DisplayInitials
        {
            get
            {
                // Calling Trim before indexing is what makes [0] safe: the whitespace check
                // guarantees at least one non-space character, so "  bob" gives "b" rather than
                // failing on an empty string or returning a space.
                var first = !string.IsNullOrWhiteSpace(GivenName) ? GivenName.Trim()[0].ToString() : "";
                var last = !string.IsNullOrWhiteSpace(Surname) ? Surname.Trim()[0].ToString() : "";
                // The invariant upper-casing keeps the result the same on every machine culture,
                // so "i" always becomes "I".
                var initials = (first + last).ToUpperInvariant();
                // The FullName fallback runs only when both name-derived letters are empty; a lone
                // GivenName of "anna" returns "A" without looking at FullName.
                if (string.IsNullOrWhiteSpace(initials) && !string.IsNullOrWhiteSpace(FullName))
                {
                    // Splits FullName on spaces only and uses the first and last words, so "Mary
                    // Ann Smith" gives "MS" and a single word gives one letter.
                    var parts = FullName.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // RemoveEmptyEntries guarantees every part has at least one character, so [0]
                    // cannot fail. Only spaces split words, so a tab-separated "Mary\tSmith"
                    // counts as one word and gives "M".
                    if (parts.Length > 1) return (parts[0][0].ToString() + parts[parts.Length - 1][0].ToString()).ToUpperInvariant();
                    else if (parts.Length == 1 && parts[0].Length > 0) return parts[0][0].ToString().ToUpperInvariant();
                }
                // initials can hold a single letter when only one of the two names is set; only a
                // blank result falls through to the glyph.
                return string.IsNullOrWhiteSpace(initials) ? "👤" : initials;
            }
        }
    }

    /// <summary>
    /// Keeps UTC times and pre-formatted local display strings side by side. TimeSummary reads only
    /// the display strings, so changing StartUtc or EndUtc does not change what it shows.
    /// </summary>
    [DataContract]
    public sealed class AppointmentItemDetails
    {
        [DataMember] public string Subject { get; set; } = null!;
        [DataMember] public string Location { get; set; } = null!;
        [DataMember] public DateTime? StartUtc { get; set; }
        [DataMember] public DateTime? EndUtc { get; set; }
        [DataMember] public string StartLocalDisplay { get; set; } = null!;
        [DataMember] public string EndLocalDisplay { get; set; } = null!;
        [DataMember] public string DurationText { get; set; } = null!;
        [DataMember] public bool IsAllDayEvent { get; set; }
        [DataMember] public bool IsRecurring { get; set; }
        [DataMember] public string RecurrencePattern { get; set; } = null!;
        [DataMember] public string RecurrenceSummary { get; set; } = null!;
        [DataMember] public bool IsReminderSet { get; set; }
        [DataMember] public string ReminderDisplay { get; set; } = null!;
        /// <summary>
        /// These defaults exist only on objects built with new; a deserialized appointment lacking
        /// these members has null ShowTimeAs and 0 ReminderDeltaMinutes.
        /// </summary>
        [DataMember] public string ShowTimeAs { get; set; } = "Busy";
        [DataMember] public int ReminderDeltaMinutes { get; set; } = 15;
        [DataMember] public string OrganizerName { get; set; } = null!;
        [DataMember] public string OrganizerEmail { get; set; } = null!;
        [DataMember] public string RequiredAttendees { get; set; } = null!;
        [DataMember] public string OptionalAttendees { get; set; } = null!;
        [DataMember] public string Importance { get; set; } = "Normal";
        [DataMember] public string Sensitivity { get; set; } = "Normal";
        [DataMember] public string Description { get; set; } = null!;

        /// <summary>
        /// All-day events ignore the display strings. A range needs both ends, and DurationText is
        /// inserted as it stands even when it is null.
        /// </summary>
        public string TimeSummary
        {
            get
            {
                // Checked first, so an all-day event reports "All Day Event" even when both
                // display strings are filled.
                if (IsAllDayEvent) return "All Day Event";
                // For example "09:00" and "10:00" with DurationText "1h" give "09:00 - 10:00
                // (1h)"; with DurationText null the result ends in empty parentheses, "09:00 -
                // 10:00 ()".
                if (!string.IsNullOrWhiteSpace(StartLocalDisplay) && !string.IsNullOrWhiteSpace(EndLocalDisplay))
                    return $"{StartLocalDisplay} - {EndLocalDisplay} ({DurationText})";
                // Null-coalescing only replaces null, so an empty or whitespace StartLocalDisplay
                // is returned as it is rather than "No time set".
                return StartLocalDisplay ?? "No time set";
            }
        }
    }

    /// <summary>
    /// DueStatus, EffortDisplay and the date display strings are stored values; nothing in this
    /// class derives them from the UTC dates or minute counts.
    /// </summary>
    [DataContract]
    public sealed class TaskItemDetails
    {
        [DataMember] public string Subject { get; set; } = null!;
        [DataMember] public string Status { get; set; } = "Not Started";
        /// <summary>
        /// Not range-checked, so values above 100 or below 0 are stored as given; IsCompleted
        /// treats any value of 100 or more as done.
        /// </summary>
        [DataMember] public int PercentComplete { get; set; }
        [DataMember] public DateTime? StartDateUtc { get; set; }
        [DataMember] public string StartDateDisplay { get; set; } = null!;
        [DataMember] public DateTime? DueDateUtc { get; set; }
        [DataMember] public string DueDateDisplay { get; set; } = null!;
        [DataMember] public DateTime? CompletedDateUtc { get; set; }
        [DataMember] public string CompletedDateDisplay { get; set; } = null!;
        [DataMember] public string DueStatus { get; set; } = "Upcoming";
        [DataMember] public string Owner { get; set; } = null!;
        [DataMember] public string Assigner { get; set; } = null!;
        [DataMember] public bool IsReminderSet { get; set; }
        [DataMember] public DateTime? ReminderTimeUtc { get; set; }
        [DataMember] public string ReminderTimeDisplay { get; set; } = null!;
        [DataMember] public string Priority { get; set; } = "Normal";
        /// <summary>
        /// Both work totals are plain minute counts, so 90 means an hour and a half; EffortDisplay
        /// is set independently of them.
        /// </summary>
        [DataMember] public int TotalWorkMinutes { get; set; }
        [DataMember] public int ActualWorkMinutes { get; set; }
        [DataMember] public string EffortDisplay { get; set; } = null!;
        [DataMember] public string Description { get; set; } = null!;

        /// <summary>
        /// Either condition counts as done, so a task at 100 percent with a different Status still
        /// reports completed; the Status match ignores case.
        /// </summary>
        public bool IsCompleted => string.Equals(Status, "Completed", StringComparison.OrdinalIgnoreCase) || PercentComplete >= 100;
    }

    /// <summary>
    /// Carries both the chosen colour name and explicit hex values; the display can use the hex
    /// fields without mapping the name.
    /// </summary>
    [DataContract]
    public sealed class NoteItemDetails
    {
        [DataMember] public string Subject { get; set; } = null!;
        [DataMember] public DateTime? CreatedUtc { get; set; }
        [DataMember] public string CreatedDisplay { get; set; } = null!;
        [DataMember] public DateTime? ModifiedUtc { get; set; }
        [DataMember] public string ModifiedDisplay { get; set; } = null!;
        [DataMember] public string NoteColor { get; set; } = "Yellow";
        /// <summary>
        /// These colour defaults match the Yellow NoteColor default; changing NoteColor alone does
        /// not update them.
        /// </summary>
        [DataMember] public string ColorHex { get; set; } = "#FFF9C4";
        [DataMember] public string HeaderColorHex { get; set; } = "#FFF176";
        [DataMember] public string TextColorHex { get; set; } = "#333333";
        /// <summary>
        /// The default size is a 220 by 220 square; nothing here enforces a minimum or keeps the
        /// two equal.
        /// </summary>
        [DataMember] public int Width { get; set; } = 220;
        [DataMember] public int Height { get; set; } = 220;
        [DataMember] public string BodyText { get; set; } = null!;
    }

    /// <summary>
    /// DurationMinutes and DurationDisplay are stored separately from StartUtc and EndUtc and are
    /// not recomputed from them, so they can disagree if only one side is updated.
    /// </summary>
    [DataContract]
    public sealed class JournalItemDetails
    {
        [DataMember] public string Subject { get; set; } = null!;
        /// <summary>
        /// The "Phone call" default applies only to objects built with new, like the other
        /// initializers in this file.
        /// </summary>
        [DataMember] public string EntryType { get; set; } = "Phone call";
        [DataMember] public DateTime? StartUtc { get; set; }
        [DataMember] public string StartDisplay { get; set; } = null!;
        [DataMember] public DateTime? EndUtc { get; set; }
        [DataMember] public string EndDisplay { get; set; } = null!;
        [DataMember] public int DurationMinutes { get; set; }
        [DataMember] public string DurationDisplay { get; set; } = null!;
        [DataMember] public string Company { get; set; } = null!;
        [DataMember] public string ContactName { get; set; } = null!;
        [DataMember] public string Description { get; set; } = null!;
    }
}
