// Stand-in for the XstReader library: own minimal Unicode PST reader written from [MS-PST]; not the original library.
// This file: folders, messages, bodies, recipients and attachments (the messaging layer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using XstReader.Common;

namespace XstReader
{
    public enum XstMessageBodyFormat { PlainText, Html, Rtf }

    public enum MessageImportance { Low = 0, Normal = 1, High = 2 }

    public enum MessageSensitivity { Normal = 0, Personal = 1, Private = 2, Confidential = 3 }

    public enum MessagePriority { NonUrgent = -1, Normal = 0, Urgent = 1 }

    /// <summary>A normal folder; children and messages come from the node index's parent links, in NID order.</summary>
    public sealed class XstFolder
    {
        private readonly XstFile _file;
        private readonly uint _nid;
        private readonly string? _parentPath;
        private XstPropertySet? _properties;

        internal XstFolder(XstFile file, uint nid, string? parentPath)
        {
            _file = file;
            _nid = nid;
            _parentPath = parentPath;
        }

        private XstPropertySet Properties => _properties ??= new XstPropertySet(Ltp.ReadPc(_file.GetNode(_nid)!));

        public string? DisplayName => Properties.Text(0x3001);

        /// <summary>Display names below the root folder joined with '\'; the root folder's own path is "".</summary>
        public string? Path => _parentPath is null ? "" : _parentPath.Length == 0 ? DisplayName : _parentPath + "\\" + DisplayName;

        public IEnumerable<XstFolder> Folders => _file.ChildrenOf(_nid, 0x02).Select(nid => new XstFolder(_file, nid, Path));

        public IEnumerable<XstMessage> Messages =>
            _file.ChildrenOf(_nid, 0x04).Select(nid => new XstMessage(_file.GetNode(nid)!, Path));
    }

    /// <summary>A message (or an embedded message); its property context is read on first use.</summary>
    public class XstMessage
    {
        private readonly Node _node;
        private readonly string? _folderPath;
        private XstPropertySet? _properties;
        private XstRecipientSet? _recipients;
        private XstMessageBody? _body;
        private bool _bodyRead;

        internal XstMessage(Node node, string? folderPath)
        {
            _node = node;
            _folderPath = folderPath;
        }

        public XstPropertySet Properties => _properties ??= new XstPropertySet(Ltp.ReadPc(_node));

        public string? Path => (_folderPath ?? "") + "\\" + Subject;
        public string? InternetMessageId => Properties.Text(0x1035);

        public string? Subject
        {
            get
            {
                string? subject = Properties.Text(0x0037);
                return subject is not null && subject.Length >= 2 && subject[0] == '\u0001' ? subject.Substring(2) : subject;
            }
        }

        public DateTime? Date => ReceivedTime ?? SubmittedTime;
        public DateTime? SubmittedTime => Properties.Value(0x0039) as DateTime?;
        public DateTime? ReceivedTime => Properties.Value(0x0E06) as DateTime?;
        public DateTime? LastModificationTime => Properties.Value(0x3008) as DateTime?;
        public string? From => Properties.Text(0x0C1A) ?? Properties.Text(0x0042);
        public string? To => Properties.Text(0x0E04);
        public string? Cc => Properties.Text(0x0E03);
        public string? Bcc => Properties.Text(0x0E02);
        public bool IsRead => ((Properties.Int(0x0E07) ?? 0) & 1) != 0;
        public MessageImportance? Importance => Properties.Int(0x0017) is int i ? (MessageImportance)i : null;
        public MessageSensitivity? Sensitivity => Properties.Int(0x0036) is int i ? (MessageSensitivity)i : null;
        public MessagePriority? Priority => Properties.Int(0x0026) is int i ? (MessagePriority)i : null;

        /// <summary>From PidTagInternetCodepage, else PidTagMessageCodepage; null when absent or unknown.</summary>
        public Encoding? Encoding
        {
            get
            {
                int? codePage = Properties.Int(0x3FDE) ?? Properties.Int(0x3FFD);
                if (codePage is null) return null;
                try { return System.Text.Encoding.GetEncoding(codePage.Value); }
                catch { return null; }
            }
        }

        /// <summary>HTML before plain text before RTF; null when the message has none.</summary>
        public XstMessageBody? Body
        {
            get
            {
                if (_bodyRead) return _body;
                _bodyRead = true;
                switch (Properties.Value(0x1013))
                {
                    case byte[] html when html.Length > 0:
                        return _body = new XstMessageBody(XstMessageBodyFormat.Html, (Encoding ?? System.Text.Encoding.UTF8).GetString(html), html);
                    case string html when html.Length > 0:
                        return _body = new XstMessageBody(XstMessageBodyFormat.Html, html, null);
                }
                if (Properties.Value(0x1000) is string text)
                    return _body = new XstMessageBody(XstMessageBodyFormat.PlainText, text, null);
                if (Properties.Value(0x1009) is byte[] rtf && rtf.Length > 16)
                {
                    using MemoryStream raw = RtfDecompressor.Decompress(rtf, false);
                    _body = new XstMessageBody(XstMessageBodyFormat.Rtf, System.Text.Encoding.ASCII.GetString(raw.ToArray()).TrimEnd('\0'), null);
                }
                return _body;
            }
        }

        /// <summary>Recipient rows by type; a damaged recipient table gives no recipients rather than losing the message.</summary>
        public XstRecipientSet Recipients
        {
            get
            {
                if (_recipients is not null) return _recipients;
                List<XstRecipient> rows;
                try { rows = Table(0x692).Select(row => new XstRecipient(row)).ToList(); }
                catch (InvalidDataException) { rows = new List<XstRecipient>(); }
                return _recipients = new XstRecipientSet(this, rows);
            }
        }

        public IEnumerable<XstAttachment> Attachments =>
            Table(0x671)
                .Select(row => new XstPropertySet(row).Int(0x67F2) is int nid ? _node.Sub((uint)nid) : null)
                .Where(node => node is not null)
                .Select(node => new XstAttachment(node!))
                .ToList();

        private List<List<XstProperty>> Table(uint nid)
        {
            Node? table = _node.Sub(nid);
            return table is null ? new List<List<XstProperty>>() : Ltp.ReadTc(table);
        }
    }

    public sealed class XstMessageBody
    {
        internal XstMessageBody(XstMessageBodyFormat format, string? text, byte[]? bytes)
        {
            Format = format;
            Text = text;
            Bytes = bytes;
        }

        public XstMessageBodyFormat Format { get; }
        /// <summary>Decoded text; for an RTF body, the decompressed RTF source.</summary>
        public string? Text { get; }
        /// <summary>Raw bytes of a byte-typed (HTML) body, for the caller to re-decode; null otherwise.</summary>
        public byte[]? Bytes { get; }
    }

    public sealed class XstRecipientSet
    {
        internal XstRecipientSet(XstMessage message, List<XstRecipient> all)
        {
            To = all.Where(r => r.Kind == 1).ToList();
            Cc = all.Where(r => r.Kind == 2).ToList();
            Bcc = all.Where(r => r.Kind == 3).ToList();
            XstPropertySet p = message.Properties;
            string? senderType = p.Text(0x0C1E), senderAddress = p.Text(0x0C1F);
            string? address = p.Text(0x5D01) ?? p.Text(0x5D02) ??
                              (string.Equals(senderType, "SMTP", StringComparison.OrdinalIgnoreCase) ? senderAddress : null) ??
                              senderAddress ?? p.Text(0x0065);
            if (message.From is not null || address is not null)
                Sender = new XstRecipient(new List<XstProperty>(), message.From, address);
        }

        public IEnumerable<XstRecipient> To { get; }
        public IEnumerable<XstRecipient> Cc { get; }
        public IEnumerable<XstRecipient> Bcc { get; }
        /// <summary>The sender as a recipient, with the SMTP address preferred.</summary>
        public XstRecipient? Sender { get; }
    }

    public sealed class XstRecipient
    {
        internal XstRecipient(List<XstProperty> row, string? displayName = null, string? address = null)
        {
            Properties = new XstPropertySet(row);
            DisplayName = displayName ?? Properties.Text(0x3001);
            Address = address ?? Properties.Text(0x39FE) ?? Properties.Text(0x3003);
            Kind = (Properties.Int(0x0C15) ?? 1) & 0x0F;
        }

        internal int Kind { get; }
        public string? DisplayName { get; }
        public string? Address { get; }
        public XstPropertySet Properties { get; }
    }

    public sealed class XstAttachment
    {
        private const int EmbeddedMessage = 5;
        private readonly Node _node;
        private XstPropertySet? _properties;

        internal XstAttachment(Node node) => _node = node;

        private XstPropertySet Properties => _properties ??= new XstPropertySet(Ltp.ReadPc(_node));
        private int Method => Properties.Int(0x3705) ?? 1;

        public string? DisplayName => Properties.Text(0x3001);
        /// <summary>No MAPI property carries a description, so this stays null (it would otherwise become the file name).</summary>
        public string? Description => null;
        public string? LongFileName => Properties.Text(0x3707);
        public string? FileName => Properties.Text(0x3704);
        public string? FileNameForSaving => LongFileName ?? FileName ?? DisplayName ?? "attachment.bin";
        public string? ContentId => Properties.Text(0x3712);
        public bool IsFile => Method != EmbeddedMessage;
        public bool IsInlineAttachment => Properties.Value(0x7FFE) is true;
        public bool WasRenderedInline => ((Properties.Int(0x3714) ?? 0) & 0x4) != 0;

        /// <summary>The embedded message of an afEmbeddedMessage attachment, with its own recipients and attachments.</summary>
        public XstMessage? AttachedEmailMessage
        {
            get
            {
                if (Method != EmbeddedMessage) return null;
                Node? node = ObjectNode();
                return node is null ? null : new XstMessage(node, null);
            }
        }

        public XstMessage? Message => AttachedEmailMessage;

        /// <summary>Writes the attachment bytes (an empty file when there are none) and closes the file.</summary>
        public void SaveToFile(string path, DateTime creationTime)
        {
            byte[] data = Properties.Value(0x3701) as byte[] ?? ObjectNode()?.Bytes() ?? Array.Empty<byte>();
            File.WriteAllBytes(path, data);
        }

        private Node? ObjectNode()
        {
            XstProperty? data = Properties.Items.FirstOrDefault(p => p.Tag == 0x3701 && p.Type == 0x000D);
            return data is null ? null : _node.Sub(data.ObjectNid);
        }
    }
}
