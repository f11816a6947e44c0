// Stand-in for the PstBuilder.Messaging library: own minimal Unicode PST writer written from [MS-PST]; not the original library.
// This file: the public item types a caller fills in (message, recipient, extra property, file or embedded-message
// attachment) and the export result.
using System;
using System.Collections.Generic;
using System.IO;

namespace PstBuilder.Messaging;

/// <summary>One message to write. Times are UTC; Flags is PidTagMessageFlags (1 = read).</summary>
public sealed class MessageItem
{
    public string MessageClass { get; set; } = "IPM.Note";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public string? BodyHtml { get; set; }
    public string DisplayTo { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string SenderEmail { get; set; } = "";
    public int Flags { get; set; }
    public DateTime DeliveryTimeUtc { get; set; }
    public DateTime SubmitTimeUtc { get; set; }
    public DateTime CreationTimeUtc { get; set; }
    public DateTime LastModificationTimeUtc { get; set; }
    public IList<RecipientItem> Recipients { get; } = new List<RecipientItem>();
    public IList<AttachmentItem> Attachments { get; } = new List<AttachmentItem>();
    /// <summary>Further properties (tagged or named); one with the ID of a property set above replaces it.</summary>
    public IList<PropertyItem> Properties { get; } = new List<PropertyItem>();
}

/// <summary>
/// An extra message property: tagged (<c>new(0x3A29, "1 Main St")</c>), named by LID (<c>new(set, 0x8062, "im")</c>) or by
/// string (<c>new(set, "Keywords", new[] { "a" })</c>). Value: string, string[], int, bool, double, DateTime (UTC) or byte[].
/// Named properties get their ID from the file's name-to-id map.
/// </summary>
public sealed class PropertyItem
{
    public PropertyItem(ushort tag, object value) => (Id, Value) = (tag, value ?? throw new ArgumentNullException(nameof(value)));
    public PropertyItem(Guid set, int lid, object value) : this(0, value) => (Set, Id) = (set, lid);
    public PropertyItem(Guid set, string name, object value) : this(0, value) => (Set, Name) = (set, name ?? throw new ArgumentNullException(nameof(name)));

    public Guid? Set { get; }
    /// <summary>The property ID of a tagged property, or the LID of a named one.</summary>
    public int Id { get; }
    public string? Name { get; }
    public object Value { get; }
}

/// <summary>A recipient; RecipientType 1 = To, 2 = Cc, 3 = Bcc.</summary>
public sealed class RecipientItem
{
    public string DisplayName { get; set; } = "";
    public string EmailAddress { get; set; } = "";
    public int RecipientType { get; set; } = 1;
}

/// <summary>A by-value file attachment (the file is read when the message is written, not here) or an embedded message.</summary>
public sealed class AttachmentItem
{
    private AttachmentItem(string sourcePath, string fileName, long length, MessageItem? message = null)
    {
        SourcePath = sourcePath;
        FileName = fileName;
        Length = length;
        Message = message;
    }

    /// <summary>The file name, or an embedded message's display name.</summary>
    public string FileName { get; }
    public string SourcePath { get; }
    public long Length { get; }
    /// <summary>The embedded message (afEmbeddedMessage), or null for a file.</summary>
    public MessageItem? Message { get; }
    public string? ContentId { get; set; }
    public bool IsInline { get; set; }

    public static AttachmentItem FromFile(string path, string fileName)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("An attachment path is required.", nameof(path));
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("The attachment file was not found.", path);
        return new AttachmentItem(info.FullName, string.IsNullOrWhiteSpace(fileName) ? info.Name : fileName.Trim(), info.Length);
    }

    /// <summary>An attachment holding <paramref name="message"/> as an embedded message object, written when the outer one is.</summary>
    public static AttachmentItem FromMessage(MessageItem message, string displayName)
    {
        ArgumentNullException.ThrowIfNull(message);
        return new AttachmentItem("", string.IsNullOrWhiteSpace(displayName) ? message.Subject : displayName.Trim(), 0, message);
    }
}

/// <summary>One written PST file. Name is the full path.</summary>
public sealed class PstExportPart
{
    internal PstExportPart(string name, long sizeBytes, int messageCount)
    {
        Name = name;
        SizeBytes = sizeBytes;
        MessageCount = messageCount;
    }

    public string Name { get; }
    public long SizeBytes { get; }
    public int MessageCount { get; }
}

/// <summary>The files a session wrote, in order (always at least one).</summary>
public sealed class PstExportResult
{
    internal PstExportResult(IReadOnlyList<PstExportPart> parts) => Parts = parts;

    public IReadOnlyList<PstExportPart> Parts { get; }
}
