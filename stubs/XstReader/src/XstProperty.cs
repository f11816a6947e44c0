// Stand-in for the XstReader library: own minimal Unicode PST reader written from [MS-PST]; not the original library.
// This file: properties and their names (tagged names from the enum, PidLid/PidName names through the named-property map).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using XstReader.ElementProperties;

namespace XstReader
{
    /// <summary>One MAPI property with its MS-OXPROPS names and typed value.</summary>
    public sealed class XstProperty
    {
        private XstFile? _file;
        private Func<object?>? _loader;
        private object? _value;
        private bool _named;
        private string? _canonical, _name, _friendly, _id;

        private XstProperty() { }

        internal ushort Tag { get; private set; }
        internal ushort Type { get; private set; }
        internal uint ObjectNid { get; set; }

        public string? CanonicalName { get { Resolve(); return _canonical; } }
        public string? Name { get { Resolve(); return _name; } }
        public string? FriendlyName { get { Resolve(); return _friendly; } }
        public string? Id { get { Resolve(); return _id; } }

        public object? Value
        {
            get
            {
                if (_loader is not null) { _value = _loader(); _loader = null; }
                return _value;
            }
        }

        public string? DisplayValue => Value switch
        {
            null => null,
            byte[] bytes => BitConverter.ToString(bytes),
            DateTime time => time.ToString("O", CultureInfo.InvariantCulture),
            object other => Convert.ToString(other, CultureInfo.InvariantCulture)
        };

        internal static XstProperty Create(XstFile file, ushort tag, ushort type, object? value) =>
            new XstProperty { _file = file, Tag = tag, Type = type, _value = value };

        internal void SetValue(object? value) => _value = value;

        internal void SetLoader(Func<object?> loader) => _loader = loader;

        private void Resolve()
        {
            if (_named) return;
            _named = true;
            if (Tag < 0x8000)
            {
                // Tags missing from this stub's shortened enum get a null name here, whereas
                // XstReader's enum lists the MS-OXPROPS tagged properties.
                _canonical = _name = Enum.GetName(typeof(PropertyCanonicalName), Tag);
                _id = "0x" + Tag.ToString("X4");
            }
            else if (_file?.Names.Find(Tag) is (Guid set, int lid, var text))
            {
                _canonical = NamedPropertyMap.CanonicalName(set, lid, text);
                _name = text ?? _canonical;
                _id = text is null && (lid >= 0x8000 || set == NamedPropertyMap.PsMapi) ? "0x" + lid.ToString("X4") : null;
            }
            _friendly = _canonical is null ? _name : Regex.Replace(Regex.Replace(_canonical, "^Pid(Tag|Lid|Name)", ""), "(?<=[a-z0-9])(?=[A-Z])", " ");
        }
    }

    /// <summary>The properties of one object (message, recipient row, attachment), in property-ID order.</summary>
    public sealed class XstPropertySet
    {
        private readonly List<XstProperty> _items;

        internal XstPropertySet(List<XstProperty> items) => _items = items;

        public IEnumerable<XstProperty> Items => _items;

        /// <summary>The property with this raw 16-bit ID, or null.</summary>
        public XstProperty? Get(PropertyCanonicalName id) => _items.FirstOrDefault(p => p.Tag == (ushort)id);

        internal object? Value(ushort id) => _items.FirstOrDefault(p => p.Tag == id)?.Value;

        internal string? Text(ushort id) => Value(id) as string;

        internal int? Int(ushort id) => Value(id) is int i ? i : null;
    }

    /// <summary>The named-property map (NID 0x61): dynamic property ID -> (property set, LID or name).</summary>
    internal sealed class NamedPropertyMap
    {
        internal static readonly Guid PsMapi = new Guid("00020328-0000-0000-C000-000000000046");
        private static readonly Guid PsPublicStrings = new Guid("00020329-0000-0000-C000-000000000046");
        private static readonly Dictionary<(Guid, int), string> Lids = BuildLids();
        private readonly Dictionary<ushort, (Guid, int, string?)> _map = new Dictionary<ushort, (Guid, int, string?)>();

        public (Guid Set, int Lid, string? Name)? Find(ushort id) => _map.TryGetValue(id, out var entry) ? entry : null;

        public static NamedPropertyMap Load(XstFile file)
        {
            var map = new NamedPropertyMap();
            try
            {
                Node? node = file.GetNode(0x61);
                if (node is null) return map;
                var props = new XstPropertySet(Ltp.ReadPc(node));
                byte[] guids = props.Value(0x0002) as byte[] ?? Array.Empty<byte>();
                byte[] entries = props.Value(0x0003) as byte[] ?? Array.Empty<byte>();
                byte[] strings = props.Value(0x0004) as byte[] ?? Array.Empty<byte>();
                for (int o = 0; o + 8 <= entries.Length; o += 8)
                {
                    int key = BitConverter.ToInt32(entries, o), guidIndex = BitConverter.ToUInt16(entries, o + 4) >> 1;
                    bool isString = (entries[o + 4] & 1) != 0;
                    Guid set = guidIndex == 1 ? PsMapi : guidIndex == 2 ? PsPublicStrings
                        : guidIndex >= 3 && (guidIndex - 2) * 16 <= guids.Length ? new Guid(guids.AsSpan((guidIndex - 3) * 16, 16)) : Guid.Empty;
                    string? name = isString && key + 4 <= strings.Length
                        ? Encoding.Unicode.GetString(strings, key + 4, Math.Min(BitConverter.ToInt32(strings, key), strings.Length - key - 4))
                        : null;
                    map._map[(ushort)(0x8000 + BitConverter.ToUInt16(entries, o + 6))] = (set, isString ? 0 : key, name);
                }
            }
            catch
            {
                // A damaged map only costs the PidLid/PidName names; the properties stay readable by ID.
            }
            return map;
        }

        public static string? CanonicalName(Guid set, int lid, string? name)
        {
            if (name is not null) return set == PsPublicStrings && name == "Keywords" ? "PidNameKeywords" : null;
            return Lids.TryGetValue((set, lid), out string? canonical) ? canonical : null;
        }

        private static Dictionary<(Guid, int), string> BuildLids()
        {
            var lids = new Dictionary<(Guid, int), string>();
            void Add(string set, string names)
            {
                var guid = new Guid(set + "-0000-0000-C000-000000000046");
                foreach (string item in names.Split(' '))
                    lids[(guid, Convert.ToInt32(item.Substring(0, 4), 16))] = "PidLid" + item.Substring(5);
            }
            Add("00062004", "8005:FileUnder 8062:InstantMessagingAddress 8080:Email1DisplayName 8082:Email1AddressType 8083:Email1EmailAddress " +
                "8084:Email1OriginalDisplayName 8093:Email2EmailAddress 8094:Email2OriginalDisplayName 80A3:Email3EmailAddress 80A4:Email3OriginalDisplayName");
            Add("00062002", "8205:BusyStatus 8208:Location 820D:AppointmentStartWhole 820E:AppointmentEndWhole 8213:AppointmentDuration " +
                "8215:AppointmentAllDayEvent 8223:Recurring 8232:RecurrencePattern");
            Add("00062003", "8101:TaskStatus 8102:PercentComplete 8104:TaskStartDate 8105:TaskDueDate 810F:TaskDateCompleted 8110:TaskActualEffort " +
                "8111:TaskEstimatedEffort 811F:TaskOwner 8121:TaskAssigner");
            Add("00062008", "8501:ReminderDelta 8502:ReminderTime 8503:ReminderSet 8539:Companies 8580:InternetAccountName");
            Add("0006200E", "8B00:NoteColor 8B02:NoteWidth 8B03:NoteHeight");
            Add("0006200A", "8700:LogType 8706:LogStart 8707:LogDuration 8708:LogEnd");
            return lids;
        }
    }
}

namespace XstReader.ElementProperties
{
    /// <summary>Tagged property IDs with their MS-OXPROPS canonical names (the value is the 16-bit property ID).</summary>
    public enum PropertyCanonicalName : ushort
    {
        PidTagImportance = 0x0017, PidTagMessageClass = 0x001A, PidTagPriority = 0x0026, PidTagSensitivity = 0x0036,
        PidTagSubject = 0x0037, PidTagClientSubmitTime = 0x0039, PidTagSubjectPrefix = 0x003D, PidTagSentRepresentingName = 0x0042,
        PidTagOriginalSubmitTime = 0x004E, PidTagOriginalDeliveryTime = 0x0055, PidTagStartDate = 0x0060, PidTagEndDate = 0x0061,
        PidTagSentRepresentingAddressType = 0x0064, PidTagSentRepresentingEmailAddress = 0x0065, PidTagConversationTopic = 0x0070,
        PidTagConversationIndex = 0x0071, PidTagTransportMessageHeaders = 0x007D,
        PidTagSenderName = 0x0C1A, PidTagSenderAddressType = 0x0C1E, PidTagSenderEmailAddress = 0x0C1F, PidTagRecipientType = 0x0C15,
        PidTagDisplayBcc = 0x0E02, PidTagDisplayCc = 0x0E03, PidTagDisplayTo = 0x0E04, PidTagMessageDeliveryTime = 0x0E06,
        PidTagMessageFlags = 0x0E07, PidTagMessageSize = 0x0E08, PidTagResponsibility = 0x0E0F, PidTagMessageStatus = 0x0E17,
        PidTagNormalizedSubject = 0x0E1D, PidTagAttachSize = 0x0E20, PidTagRecordKey = 0x0FF9, PidTagObjectType = 0x0FFE,
        PidTagEntryId = 0x0FFF, PidTagBody = 0x1000, PidTagRtfCompressed = 0x1009, PidTagHtml = 0x1013,
        PidTagInternetMessageId = 0x1035, PidTagInReplyToId = 0x1042,
        PidTagDisplayName = 0x3001, PidTagAddressType = 0x3002, PidTagEmailAddress = 0x3003, PidTagComment = 0x3004,
        PidTagCreationTime = 0x3007, PidTagLastModificationTime = 0x3008, PidTagSearchKey = 0x300B,
        PidTagContentCount = 0x3602, PidTagContentUnreadCount = 0x3603, PidTagSubfolders = 0x360A, PidTagContainerClass = 0x3613,
        PidTagAttachDataBinary = 0x3701, PidTagAttachExtension = 0x3703, PidTagAttachFilename = 0x3704, PidTagAttachMethod = 0x3705,
        PidTagAttachLongFilename = 0x3707, PidTagRenderingPosition = 0x370B, PidTagAttachMimeTag = 0x370E,
        PidTagAttachContentId = 0x3712, PidTagAttachFlags = 0x3714, PidTagDisplayType = 0x3900, PidTagSmtpAddress = 0x39FE,
        PidTagAccount = 0x3A00, PidTagGeneration = 0x3A05, PidTagGivenName = 0x3A06, PidTagBusinessTelephoneNumber = 0x3A08,
        PidTagHomeTelephoneNumber = 0x3A09, PidTagSurname = 0x3A11, PidTagPostalAddress = 0x3A15, PidTagCompanyName = 0x3A16,
        PidTagTitle = 0x3A17, PidTagDepartmentName = 0x3A18, PidTagOfficeLocation = 0x3A19, PidTagPrimaryTelephoneNumber = 0x3A1A,
        PidTagMobileTelephoneNumber = 0x3A1C, PidTagPagerTelephoneNumber = 0x3A21, PidTagBusinessFaxNumber = 0x3A24,
        PidTagHomeFaxNumber = 0x3A25, PidTagCountry = 0x3A26, PidTagLocality = 0x3A27, PidTagStateOrProvince = 0x3A28,
        PidTagStreetAddress = 0x3A29, PidTagPostalCode = 0x3A2A, PidTagPostOfficeBox = 0x3A2B, PidTagAssistant = 0x3A30,
        PidTagWeddingAnniversary = 0x3A41, PidTagBirthday = 0x3A42, PidTagMiddleName = 0x3A44, PidTagDisplayNamePrefix = 0x3A45,
        PidTagProfession = 0x3A46, PidTagSpouseName = 0x3A48, PidTagManagerName = 0x3A4E, PidTagNickname = 0x3A4F,
        PidTagBusinessHomePage = 0x3A51, PidTagHomeAddressCity = 0x3A59, PidTagHomeAddressCountry = 0x3A5A,
        PidTagHomeAddressPostalCode = 0x3A5B, PidTagHomeAddressStateOrProvince = 0x3A5C, PidTagHomeAddressStreet = 0x3A5D,
        PidTagSendInternetEncoding = 0x3A71, PidTagInternetCodepage = 0x3FDE, PidTagMessageCodepage = 0x3FFD,
        PidTagSenderSmtpAddress = 0x5D01, PidTagSentRepresentingSmtpAddress = 0x5D02, PidTagMimeSkeleton = 0x64F0,
        PidTagLtpRowId = 0x67F2, PidTagLtpRowVersion = 0x67F3, PidTagAttachmentHidden = 0x7FFE
    }

    public static class XstPropertyExtensions
    {
        /// <summary>Leaves out binary values (PT_BINARY and the like).</summary>
        public static IEnumerable<XstProperty> NonBinary(this IEnumerable<XstProperty> items) =>
            (items ?? Enumerable.Empty<XstProperty>()).Where(p => p.Value is not byte[]);
    }
}
