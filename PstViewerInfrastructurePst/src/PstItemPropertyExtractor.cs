/*
 * Turns an XstReader message into a JSON string of details for contacts, calendar items, tasks,
 * sticky notes and journal entries. ExtractPropertiesJson copies the message's property list once,
 * picks an extractor by the exact category string, and serializes the resulting details object
 * through CategorySerializer. A null message, an unknown category or any exception gives null.
 * Each extractor reads fields through the Prop* helpers, which scan the list for an entry whose
 * canonical name, friendly name, id or name matches any of the given candidates. Gaps are filled
 * from message fields such as Subject, From and the submitted or received time, or from fixed
 * defaults. Dates are kept as UTC values and also rendered as local-time display strings, while
 * codes such as busy status, task status and note color become text labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PstViewer.Domain;
using XstReader;
using XstReader.ElementProperties;

namespace PstViewer.Infrastructure.Pst
{
    /// <summary>
    /// Extracts class-specific properties from an XstReader message as JSON.
    /// Includes exhaustive property matching, local time adjustment, and fallback mappings.
    /// </summary>
    public static class PstItemPropertyExtractor
    {
        /// <summary>
        /// Of the five category strings, only "Contacts", "Calendar", "Tasks", "Notes" and
        /// "Journal" produce JSON, and they must match exactly, including case. bodyText is passed
        /// through unchanged into the notes or description field of whichever details object is
        /// built.
        /// </summary>
        public static string ExtractPropertiesJson(XstMessage msg, string category, string itemClass, string bodyText)
        {
            // A null message returns null before any property is read, the same result as an
            // unsupported category.
            if (msg == null) return null;

            // The catch-all below turns any failure while reading properties or serializing into a
            // null result, so a caller sees the same value for an error as for an unsupported
            // category.
            try
            {
                // The property collection is copied into a list once and shared by every helper
                // call below. A missing Properties or Items gives an empty list, so every lookup
                // then takes its fallback or default.
                var props = msg.Properties?.Items?.ToList() ?? new List<XstProperty>();
                switch (category)
                {
                    case "Contacts":
                        return CategorySerializer.ToJson(ExtractContact(msg, props, bodyText));
                    case "Calendar":
                        return CategorySerializer.ToJson(ExtractAppointment(msg, props, bodyText));
                    case "Tasks":
                        return CategorySerializer.ToJson(ExtractTask(msg, props, bodyText));
                    case "Notes":
                        return CategorySerializer.ToJson(ExtractNote(msg, props, bodyText));
                    case "Journal":
                        return CategorySerializer.ToJson(ExtractJournal(msg, props, bodyText));
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        // =================================================================
        // Contact Extraction (MS-OXPROPS exhaustive named properties)
        // =================================================================

        private static ContactItemDetails ExtractContact(XstMessage msg, List<XstProperty> props, string bodyText)
        {
            // Names
            var given = PropText(props, "PidTagGivenName", "0x3A06", "Given Name", "FirstName");
            var surname = PropText(props, "PidTagSurname", "0x3A11", "Surname", "LastName");
            var middle = PropText(props, "PidTagMiddleName", "0x3A44", "Middle Name");
            var prefix = PropText(props, "PidTagDisplayNamePrefix", "0x3A45", "Prefix");
            var suffix = PropText(props, "PidTagGeneration", "0x3A05", "Suffix");
            var nickname = PropText(props, "PidTagNickname", "0x3A4F", "Nickname");
            
            // PropText never returns blank text, so the whitespace check below can only succeed
            // when every candidate is missing and msg.Subject itself is null or blank.
            var fullName = PropText(props, "PidTagDisplayName", "0x3001", "DisplayName", "Subject") ?? msg.Subject;
            // The fallback joins the given name and surname and trims the result. For example,
            // given "Ann" and no surname gives "Ann " trimmed to "Ann". If both are blank,
            // fullName keeps its null or blank value.
            if (string.IsNullOrWhiteSpace(fullName))
            {
                // Try to build fallback from given and surname
                if (!string.IsNullOrWhiteSpace(given) || !string.IsNullOrWhiteSpace(surname))
                    fullName = $"{given} {surname}".Trim();
            }

            // Work fields
            var company = PropText(props, "PidTagCompanyName", "0x3A16", "Company Name", "Company");
            // Every work field stays null when no matching property has non-blank text. No other
            // source is consulted for these fields.
            var jobTitle = PropText(props, "PidTagTitle", "0x3A17", "Job Title", "Title");
            var department = PropText(props, "PidTagDepartmentName", "0x3A18", "Department Name", "Department");
            var office = PropText(props, "PidTagOfficeLocation", "0x3A19", "Office Location");
            var profession = PropText(props, "PidTagProfession", "0x3A46", "Profession");
            var manager = PropText(props, "PidTagManagerName", "0x3A4E", "Manager Name");
            var assistant = PropText(props, "PidTagAssistant", "0x3A30", "Assistant");

            // Emails
            var email1 = PropText(props, "PidLidEmail1EmailAddress", "0x8083", "Email1", "PidTagSmtpAddress", "PidTagEmailAddress") ?? msg.Recipients?.Sender?.Address ?? msg.From;
            // When no stored display name exists, msg.From is used. The first address falls back
            // to the sender's address and then to msg.From, so a contact with no stored email
            // shows sender details in both fields.
            var email1DispName = PropText(props, "PidLidEmail1OriginalDisplayName", "0x8084", "Email1DisplayName") ?? msg.From;
            // The second and third addresses and their display names have no fallback and stay
            // null when absent.
            var email2 = PropText(props, "PidLidEmail2EmailAddress", "0x8093", "Email2");
            var email2DispName = PropText(props, "PidLidEmail2OriginalDisplayName", "0x8094", "Email2DisplayName");
            var email3 = PropText(props, "PidLidEmail3EmailAddress", "0x80A3", "Email3");
            var email3DispName = PropText(props, "PidLidEmail3OriginalDisplayName", "0x80A4", "Email3DisplayName");

            // Phones
            var businessPhone = PropText(props, "PidTagBusinessTelephoneNumber", "0x3A08", "Business Phone");
            // Phone numbers are returned as stored text, trimmed, with no reformatting.
            var homePhone = PropText(props, "PidTagHomeTelephoneNumber", "0x3A09", "Home Phone");
            var mobilePhone = PropText(props, "PidTagMobileTelephoneNumber", "0x3A1C", "Mobile Phone");
            var businessFax = PropText(props, "PidTagBusinessFaxNumber", "0x3A24", "Business Fax");
            var homeFax = PropText(props, "PidTagHomeFaxNumber", "0x3A25", "Home Fax");
            var primaryPhone = PropText(props, "PidTagPrimaryTelephoneNumber", "0x3A1A", "Primary Phone");
            var pager = PropText(props, "PidTagPagerTelephoneNumber", "0x3A21", "Pager");

            // IM & Web
            var webPage = PropText(props, "PidTagBusinessHomePage", "0x3A51", "Web Page", "HomePage");
            var imAddress = PropText(props, "PidTagInstantMessagingAddress", "0x8062", "IM Address");

            // Addresses (Work)
            var businessAddress = PropText(props, "PidTagPostalAddress", "0x3A15", "Work Address");
            // The work address parts are looked up independently of the full postal address above,
            // so any mix of them may be present.
            var businessStreet = PropText(props, "PidTagStreetAddress", "0x3A29", "Work Street");
            var businessCity = PropText(props, "PidTagLocality", "0x3A27", "Work City");
            var businessState = PropText(props, "PidTagStateOrProvince", "0x3A28", "Work State");
            var businessZip = PropText(props, "PidTagPostalCode", "0x3A2A", "Work Zip");
            var businessCountry = PropText(props, "PidTagCountry", "0x3A26", "Work Country");

            // Addresses (Home)
            var homeAddress = PropText(props, "PidTagHomeAddressStreet", "0x3A5D", "Home Address");
            var homeCity = PropText(props, "PidTagHomeAddressCity", "0x3A59", "Home City");
            var homeState = PropText(props, "PidTagHomeAddressStateOrProvince", "0x3A5C", "Home State");
            var homeZip = PropText(props, "PidTagHomeAddressPostalCode", "0x3A5B", "Home Zip");
            var homeCountry = PropText(props, "PidTagHomeAddressCountry", "0x3A5A", "Home Country");

            // Special Dates
            var birthday = PropDate(props, "PidTagBirthday", "0x3A42", "Birthday");
            // PropDate normalizes both dates to UTC or gives null. No local display string is
            // built for contact dates.
            var anniversary = PropDate(props, "PidTagWeddingAnniversary", "0x3A41", "Anniversary");
            var spouse = PropText(props, "PidTagSpouseName", "0x3A48", "Spouse");

            // Categories
            var categories = PropText(props, "PidTagCategories", "Keywords", "0x851B");

            // HomeAddress and HomeStreet both receive the same home street value. FileAs prefers
            // the stored file-under text and otherwise repeats fullName, which may itself be null.
            return new ContactItemDetails
            {
                FullName = fullName,
                GivenName = given,
                MiddleName = middle,
                Surname = surname,
                Suffix = suffix,
                Nickname = nickname,
                FileAs = PropText(props, "PidLidFileUnder", "0x8005", "FileAs") ?? fullName,
                Company = company,
                JobTitle = jobTitle,
                Department = department,
                OfficeLocation = office,
                Profession = profession,
                ManagerName = manager,
                AssistantName = assistant,
                Email1Address = email1,
                Email1DisplayName = email1DispName,
                Email2Address = email2,
                Email2DisplayName = email2DispName,
                Email3Address = email3,
                Email3DisplayName = email3DispName,
                BusinessPhone = businessPhone,
                HomePhone = homePhone,
                MobilePhone = mobilePhone,
                BusinessFax = businessFax,
                HomeFax = homeFax,
                PrimaryPhone = primaryPhone,
                Pager = pager,
                WebPage = webPage,
                ImAddress = imAddress,
                BusinessAddress = businessAddress,
                BusinessStreet = businessStreet,
                BusinessCity = businessCity,
                BusinessState = businessState,
                BusinessPostalCode = businessZip,
                BusinessCountry = businessCountry,
                HomeAddress = homeAddress,
                HomeStreet = homeAddress,
                HomeCity = homeCity,
                HomeState = homeState,
                HomePostalCode = homeZip,
                HomeCountry = homeCountry,
                Birthday = birthday,
                Anniversary = anniversary,
                SpouseName = spouse,
                Notes = bodyText,
                Categories = categories
            };
        }

        // =================================================================
        // Appointment Extraction (MS-OXPROPS Calendar boundaries & logic)
        // =================================================================

        private static AppointmentItemDetails ExtractAppointment(XstMessage msg, List<XstProperty> props, string bodyText)
        {
            // Start / End Date/Time
            var start = PropDate(props, "PidLidAppointmentStartWhole", "0x820D", "Start", "StartTime") ?? msg.SubmittedTime ?? msg.ReceivedTime;
            // The start time falls back to the submitted time and then the received time. The end
            // time defaults to one hour after start, so end is null only when start is null.
            var end = PropDate(props, "PidLidAppointmentEndWhole", "0x820E", "End", "EndTime") ?? start?.AddHours(1);
            var location = PropText(props, "PidLidLocation", "0x8208", "Location");
            // PropBool gives false when a flag is absent, so a missing flag reads as not all-day
            // or not recurring.
            bool isAllDay = PropBool(props, "PidLidAppointmentAllDayEvent", "0x8215", "AllDayEvent");
            bool isRecurring = PropBool(props, "PidLidRecurring", "0x8223", "Recurring");
            var recurrencePattern = PropText(props, "PidLidRecurrencePattern", "0x8232", "RecurrencePattern");
            
            // Busy Status: 0=Free, 1=Tentative, 2=Busy, 3=Oof
            int busyStatus = PropInt(props, "PidLidBusyStatus", "0x8205", "BusyStatus") ?? 2;
            // A missing busy status defaults to 2 and shows "Busy". Any other code outside 0, 1
            // and 3, for example 4 or -1, also shows "Busy".
            string showTimeAs = busyStatus == 0 ? "Free" : busyStatus == 1 ? "Tentative" : busyStatus == 3 ? "Out of Office" : "Busy";

            // Reminder
            bool isReminderSet = PropBool(props, "PidLidReminderSet", "0x8503", "ReminderSet");
            // The reminder lead time defaults to 15 minutes when absent. ReminderDeltaMinutes
            // always carries it, but ReminderDisplay mentions it only when the reminder flag is
            // set.
            int reminderDelta = PropInt(props, "PidLidReminderDelta", "0x8501", "ReminderDelta") ?? 15;

            // Duration calculation
            string durationText = "No duration";
            // Because end is derived from start when missing, this check fails only when start is
            // null, which leaves "No duration".
            if (start.HasValue && end.HasValue)
            {
                // The span is end minus start with no ordering check, so a stored end before the
                // start gives a negative span.
                var span = end.Value - start.Value;
                // All-day spans use whole days truncated, with a minimum of 1. For example, 48
                // hours gives "2 day(s)", 36 hours gives "1 day(s)", and a zero or negative span
                // still gives 1. Other spans of at least an hour use one optional decimal: 90
                // minutes gives "1.5 hour(s)" and 2 hours gives "2 hour(s)". Shorter spans, such
                // as 45 minutes, give "45 min(s)".
                if (isAllDay)
                    durationText = $"{Math.Max(1, (int)span.TotalDays)} day(s)";
                else if (span.TotalHours >= 1)
                    durationText = $"{span.TotalHours:0.#} hour(s)";
                else
                    durationText = $"{span.TotalMinutes:0} min(s)";
            }

            // The display strings convert to local time and use the current culture's day and
            // month names. Any sensitivity above Normal is labelled "Confidential". The organizer
            // email uses the sender's address and falls back to msg.From.
            return new AppointmentItemDetails
            {
                Subject = msg.Subject,
                Location = location,
                StartUtc = start,
                EndUtc = end,
                StartLocalDisplay = start?.ToLocalTime().ToString("ddd, dd MMM yyyy HH:mm"),
                EndLocalDisplay = end?.ToLocalTime().ToString("ddd, dd MMM yyyy HH:mm"),
                DurationText = durationText,
                IsAllDayEvent = isAllDay,
                ShowTimeAs = showTimeAs,
                IsRecurring = isRecurring,
                RecurrencePattern = recurrencePattern,
                RecurrenceSummary = isRecurring ? (recurrencePattern ?? "Recurring Appointment") : "Single Appointment",
                IsReminderSet = isReminderSet,
                ReminderDeltaMinutes = reminderDelta,
                ReminderDisplay = isReminderSet ? $"{reminderDelta} minutes before start" : "None",
                OrganizerName = msg.From,
                OrganizerEmail = msg.Recipients?.Sender?.Address ?? msg.From,
                RequiredAttendees = msg.To,
                OptionalAttendees = msg.Cc,
                Importance = msg.Importance == MessageImportance.High ? "High" : (msg.Importance == MessageImportance.Low ? "Low" : "Normal"),
                Sensitivity = msg.Sensitivity > MessageSensitivity.Normal ? "Confidential" : "Normal",
                Description = bodyText
            };
        }

        // =================================================================
        // Task Extraction
        // =================================================================

        private static TaskItemDetails ExtractTask(XstMessage msg, List<XstProperty> props, string bodyText)
        {
            // Task dates have no fallback and stay null when absent or unreadable.
            var dueDate = PropDate(props, "PidLidTaskDueDate", "0x8105", "DueDate");
            var startDate = PropDate(props, "PidLidTaskStartDate", "0x8104", "StartDate");
            var completedDate = PropDate(props, "PidLidTaskCompletionDate", "0x810F", "DateCompleted");
            
            // Status: 0=Not Started, 1=In Progress, 2=Complete, 3=Waiting, 4=Deferred
            int status = PropInt(props, "PidLidTaskStatus", "0x8101", "Status") ?? 0;
            // Codes outside 1 to 4, including the default of 0 used when the status is missing,
            // read as "Not Started".
            string statusText = status switch
            {
                2 => "Completed",
                1 => "In Progress",
                3 => "Waiting on someone else",
                4 => "Deferred",
                _ => "Not Started"
            };

            // The stored fraction is scaled to a percentage and rounded to a whole percent; for
            // example, 0.57 gives 57. A missing value gives 0.
            int percent = (int)Math.Round(PropDouble(props, "PidLidPercentComplete", "0x8102", "PercentComplete") * 100);
            // PropDouble gives 0 when the value is missing, so a completed task with no stored
            // fraction reports 100. A completed task with a stored fraction keeps it; for example,
            // 0.5 stays 50, while DueStatus below still reports "Completed".
            if (percent == 0 && status == 2) percent = 100;

            // The owner falls back to msg.From, but the assigner has no fallback.
            var owner = PropText(props, "PidLidTaskOwner", "0x811F", "Owner") ?? msg.From;
            var assigner = PropText(props, "PidLidTaskAssigner", "0x8121", "Assigner");
            var reminderSet = PropBool(props, "PidLidReminderSet", "0x8503", "ReminderSet");
            var reminderTime = PropDate(props, "PidLidReminderTime", "0x8502", "ReminderTime");
            // Both effort values default to 0 and are treated as minutes in the fields and display
            // below.
            var actualEffort = PropInt(props, "PidLidTaskActualEffort", "0x8110", "ActualEffort") ?? 0;
            var estimatedEffort = PropInt(props, "PidLidTaskEstimatedEffort", "0x8111", "EstimatedEffort") ?? 0;

            // Due status calculation
            string dueStatus = "Upcoming";
            // Completion takes priority over the due date. Status 2 or a percent of 100 or more
            // gives "Completed" even when the due date has passed.
            if (status == 2 || percent >= 100)
            {
                dueStatus = "Completed";
            }
            else if (dueDate.HasValue)
            {
                // Both sides are compared as UTC calendar dates, so near midnight the label can
                // disagree by a day with the local DueDateDisplay. An incomplete task with no due
                // date, or one due after today, stays "Upcoming".
                var now = DateTime.UtcNow.Date;
                var due = dueDate.Value.Date;
                if (due < now) dueStatus = "Overdue";
                else if (due == now) dueStatus = "Due Today";
            }

            // EffortDisplay uses integer division, so partial hours are dropped. For example, 90
            // worked and 150 estimated minutes show "1h worked / 2h estimated". Priority uses the
            // same importance mapping as appointments.
            return new TaskItemDetails
            {
                Subject = msg.Subject,
                Status = statusText,
                PercentComplete = percent,
                StartDateUtc = startDate,
                StartDateDisplay = startDate?.ToLocalTime().ToString("dd MMM yyyy"),
                DueDateUtc = dueDate,
                DueDateDisplay = dueDate?.ToLocalTime().ToString("dd MMM yyyy"),
                CompletedDateUtc = completedDate,
                CompletedDateDisplay = completedDate?.ToLocalTime().ToString("dd MMM yyyy"),
                DueStatus = dueStatus,
                Priority = msg.Importance == MessageImportance.High ? "High" : (msg.Importance == MessageImportance.Low ? "Low" : "Normal"),
                Owner = owner,
                Assigner = assigner,
                IsReminderSet = reminderSet,
                ReminderTimeUtc = reminderTime,
                ReminderTimeDisplay = reminderTime?.ToLocalTime().ToString("dd MMM yyyy HH:mm"),
                ActualWorkMinutes = actualEffort,
                TotalWorkMinutes = estimatedEffort,
                EffortDisplay = $"{actualEffort / 60}h worked / {estimatedEffort / 60}h estimated",
                Description = bodyText
            };
        }

        // =================================================================
        // Sticky Note Extraction
        // =================================================================

        private static NoteItemDetails ExtractNote(XstMessage msg, List<XstProperty> props, string bodyText)
        {
            // A missing color defaults to 3, which falls to the Yellow arm, as does any unlisted
            // code such as 7. The three switches below must keep the same code arms so the label,
            // body color and header color stay consistent.
            int colorCode = PropInt(props, "PidLidNoteColor", "0x8B00", "NoteColor") ?? 3;
            string noteColorText = colorCode switch
            {
                0 => "Blue",
                1 => "Green",
                2 => "Pink",
                4 => "White",
                _ => "Yellow"
            };

            // This is the body background color for the same code.
            string hex = colorCode switch
            {
                0 => "#E1F5FE",
                1 => "#E8F5E9",
                2 => "#FCE4EC",
                4 => "#FAFAFA",
                _ => "#FFF9C4"
            };

            // This is the header background color for the same code, with the same default arm.
            string headerHex = colorCode switch
            {
                0 => "#B3E5FC",
                1 => "#C8E6C9",
                2 => "#F8BBD0",
                4 => "#EEEEEE",
                _ => "#FFF176"
            };

            // Size defaults to 240 when absent and is clamped to the range 180 to 600 in the
            // result. For example, 100 becomes 180, 800 becomes 600 and 240 stays unchanged.
            int width = PropInt(props, "PidLidNoteWidth", "0x8B02", "Width") ?? 240;
            int height = PropInt(props, "PidLidNoteHeight", "0x8B03", "Height") ?? 240;

            // The creation time falls back to the submitted time and then the received time. The
            // modification time falls back to the message's own last-modification time and finally
            // to created, so it is null only when created is null too.
            var created = PropDate(props, "PidTagCreationTime", "0x3007", "Created") ?? msg.SubmittedTime ?? msg.ReceivedTime;
            var modified = PropDate(props, "PidTagLastModificationTime", "0x3008", "Modified") ?? msg.LastModificationTime ?? created;

            return new NoteItemDetails
            {
                Subject = msg.Subject,
                NoteColor = noteColorText,
                ColorHex = hex,
                HeaderColorHex = headerHex,
                Width = Math.Max(180, Math.Min(width, 600)),
                Height = Math.Max(180, Math.Min(height, 600)),
                CreatedUtc = created,
                CreatedDisplay = created?.ToLocalTime().ToString("dd MMM yyyy HH:mm"),
                ModifiedUtc = modified,
                ModifiedDisplay = modified?.ToLocalTime().ToString("dd MMM yyyy HH:mm"),
                BodyText = bodyText
            };
        }

        // =================================================================
        // Journal Entry Extraction
        // =================================================================

        private static JournalItemDetails ExtractJournal(XstMessage msg, List<XstProperty> props, string bodyText)
        {
            // 0x8700 is the PidLidLogType LID; named properties report their LID as the id.
            var entryType = PropText(props, "PidLidLogType", "0x8700", "LogType", "Type") ?? "Phone call";
            // The start time uses the same fallback chain as appointments, and end defaults to 30
            // minutes after start.
            var start = PropDate(props, "PidLidLogStart", "0x8706", "LogStart") ?? msg.SubmittedTime ?? msg.ReceivedTime;
            var end = PropDate(props, "PidLidLogEnd", "0x8708", "LogEnd") ?? start?.AddMinutes(30);
            // A stored duration of 0 is treated like a missing one and recomputed from the span,
            // with minutes truncated by the int cast. With the default end, the result is 30; a
            // span of 45.9 minutes gives 45.
            int durationMin = PropInt(props, "PidLidLogDuration", "0x8707", "Duration") ?? 0;
            if (durationMin == 0 && start.HasValue && end.HasValue)
                durationMin = (int)(end.Value - start.Value).TotalMinutes;

            var company = PropText(props, "PidLidCompanies", "0x8539", "Company");
            // The contact name is matched only by a canonical name or a hex id, and otherwise
            // falls back to msg.From.
            var contactName = PropText(props, "PidTagSenderName", "0x0C1A") ?? msg.From;

            // For example, 135 minutes gives "2 hr 15 min", 60 gives "1 hr 0 min" and 45 gives "45
            // min". Negative durations fall into the minutes branch.
            string durationText = durationMin >= 60 ? $"{durationMin / 60} hr {durationMin % 60} min" : $"{durationMin} min";

            return new JournalItemDetails
            {
                Subject = msg.Subject,
                EntryType = entryType,
                StartUtc = start,
                StartDisplay = start?.ToLocalTime().ToString("ddd, dd MMM yyyy HH:mm"),
                EndUtc = end,
                EndDisplay = end?.ToLocalTime().ToString("ddd, dd MMM yyyy HH:mm"),
                DurationMinutes = durationMin,
                DurationDisplay = durationText,
                Company = company,
                ContactName = contactName,
                Description = bodyText
            };
        }

        // =================================================================
        // Property Helpers
        // =================================================================

        private static string PropText(List<XstProperty> props, params string[] names)
        {
            // The scan runs in property-list order, not candidate order. The first property that
            // matches any candidate and has non-blank text wins, so if both a display-name
            // property and a subject property exist, whichever comes first in the list is used.
            // Each candidate is compared case-insensitively against four fields. The result is
            // null when nothing qualifies.
            if (props == null) return null;
            foreach (var p in props)
            {
                if (names.Any(n => string.Equals(p.CanonicalName, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.FriendlyName, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.Id, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)))
                {
                    // Value takes precedence over DisplayValue, and non-string values are
                    // formatted as text. A matched property whose text is blank is skipped and the
                    // scan continues.
                    var val = Convert.ToString(p.Value ?? p.DisplayValue)?.Trim();
                    if (!string.IsNullOrWhiteSpace(val)) return val;
                }
            }
            return null;
        }

        /// <summary>
        /// This uses the same four-field, list-order matching as PropText. A matched property that
        /// cannot be read as a date is skipped rather than ending the search, so a later match can
        /// still supply the value.
        /// </summary>
        private static DateTime? PropDate(List<XstProperty> props, params string[] names)
        {
            if (props == null) return null;
            foreach (var p in props)
            {
                if (names.Any(n => string.Equals(p.CanonicalName, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.FriendlyName, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.Id, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)))
                {
                    // Local and Unspecified values are converted with ToUniversalTime, which
                    // treats an Unspecified value as local time.
                    if (p.Value is DateTime date) return date.Kind == DateTimeKind.Utc ? date : date.ToUniversalTime();
                    // Other values are formatted as text and parsed with the invariant culture,
                    // then adjusted to UTC. A null value formats as empty text and fails to parse,
                    // so the scan moves on.
                    if (p.Value is DateTimeOffset offset) return offset.UtcDateTime;
                    // Fallback parse
                    if (DateTime.TryParse(Convert.ToString(p.Value), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime parsed))
                        return parsed;
                }
            }
            return null;
        }

        /// <summary>
        /// The first matched property that converts to an integer wins. Int and short values are
        /// returned directly and long values are cast to int. Anything else is formatted and parsed
        /// as an integer, so "12" works but "1.5" or a bool does not.
        /// </summary>
        private static int? PropInt(List<XstProperty> props, params string[] names)
        {
            if (props == null) return null;
            foreach (var p in props)
            {
                if (names.Any(n => string.Equals(p.CanonicalName, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.FriendlyName, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.Id, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)))
                {
                    if (p.Value is int intValue) return intValue;
                    if (p.Value is short shortValue) return shortValue;
                    if (p.Value is long longValue) return (int)longValue;
                    if (int.TryParse(Convert.ToString(p.Value), out int parsed)) return parsed;
                }
            }
            return null;
        }

        /// <summary>
        /// This returns 0.0, not null, when nothing matches or parses. A missing value therefore
        /// looks the same as a stored zero, which is why ExtractTask checks for a percent of 0
        /// alongside the completed status.
        /// </summary>
        private static double PropDouble(List<XstProperty> props, params string[] names)
        {
            if (props == null) return 0.0;
            foreach (var p in props)
            {
                if (names.Any(n => string.Equals(p.CanonicalName, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.FriendlyName, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.Id, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)))
                {
                    if (p.Value is double doubleValue) return doubleValue;
                    if (p.Value is float floatValue) return floatValue;
                    // Text is parsed with the invariant culture and NumberStyles.Any, so a decimal
                    // point is expected rather than a culture-specific separator.
                    if (double.TryParse(Convert.ToString(p.Value), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed)) return parsed;
                }
            }
            return 0.0;
        }

        /// <summary>
        /// A bool value is returned as is. Text that parses as an integer gives true for any
        /// nonzero number, such as "1" or "-1". Otherwise "True" or "False" is parsed in any letter
        /// case. The numeric check runs before the bool parse.
        /// </summary>
        private static bool PropBool(List<XstProperty> props, params string[] names)
        {
            if (props == null) return false;
            foreach (var p in props)
            {
                if (names.Any(n => string.Equals(p.CanonicalName, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.FriendlyName, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.Id, n, StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)))
                {
                    if (p.Value is bool flag) return flag;
                    if (int.TryParse(Convert.ToString(p.Value), out int number)) return number != 0;
                    if (bool.TryParse(Convert.ToString(p.Value), out bool parsed)) return parsed;
                }
            }
            // When no property matches, or none converts, the result is false, the same as a
            // stored false.
            return false;
        }
    }
}
