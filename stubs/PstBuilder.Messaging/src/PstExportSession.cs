// Stand-in for the PstBuilder.Messaging library: own minimal Unicode PST writer written from [MS-PST]; not the original library.
// This file: the export session - one PST, or size-limited parts - written to temporary files and moved into place on Complete.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PstBuilder.Messaging;

/// <summary>
/// Writes messages into a new Unicode PST (no encryption). A split session starts a new part whenever the next message
/// would take the current part past the size limit; a message larger than the limit gets a part of its own.
/// Nothing is left on disk unless <see cref="CompleteAsync"/> succeeds.
/// </summary>
public sealed class PstExportSession : IDisposable
{
    private readonly string path;
    private readonly string storeName;
    private readonly long maxPartBytes;
    private readonly List<PstPart> parts = new();
    private readonly NameMap names = new();
    private PstPart current;
    private bool completed;
    private bool disposed;

    private PstExportSession(string path, string storeName, long maxPartBytes)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("An output path is required.", nameof(path));
        this.path = Path.GetFullPath(path);
        this.storeName = string.IsNullOrWhiteSpace(storeName) ? "Personal Folders" : storeName.Trim();
        this.maxPartBytes = maxPartBytes;
        Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
        current = NewPart();
    }

    /// <summary>One PST at <paramref name="path"/>. The batch and queue sizes are accepted for compatibility; writing is sequential.</summary>
    public static PstExportSession Create(string path, string storeName, int batchSize = 64, int queueCapacity = 256)
        => new(path, storeName, 0);

    /// <summary>PST parts of at most <paramref name="maxPartBytes"/> each; part 1 is <paramref name="path"/>.</summary>
    public static PstExportSession CreateSplit(string path, long maxPartBytes, string storeName, int batchSize = 1024, int queueCapacity = 256)
    {
        if (maxPartBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxPartBytes), "The part size must be positive.");
        return new PstExportSession(path, storeName, maxPartBytes);
    }

    private PstPart NewPart()
    {
        var temp = Path.Combine(Path.GetDirectoryName(path)!, $".{Path.GetFileNameWithoutExtension(path)}.{Guid.NewGuid():N}.pst.tmp");
        var part = new PstPart(temp, storeName, names);
        parts.Add(part);
        return part;
    }

    private void EnsureOpen()
    {
        if (disposed) throw new ObjectDisposedException(nameof(PstExportSession));
        if (completed) throw new InvalidOperationException("The export session is already complete.");
    }

    /// <summary>Adds a message to the folder <paramref name="folderPath"/> ("Inbox/Sub"), creating missing folders with <paramref name="containerClass"/>.</summary>
    public Task AddMessageAsync(string folderPath, MessageItem message, string containerClass, CancellationToken cancellationToken = default)
    {
        try
        {
            EnsureOpen();
            ArgumentNullException.ThrowIfNull(message);
            cancellationToken.ThrowIfCancellationRequested();
            var segs = PstPart.SplitPath(folderPath);
            var node = PstPart.BuildMessage(message, names, out var row);
            if (maxPartBytes > 0 && current.Messages > 0 && !current.Fits(node, row, segs, maxPartBytes))
            {
                current.Finish();
                current = NewPart();
            }
            current.Add(node, row, segs, containerClass, (message.Flags & 1) == 0);
            return Task.CompletedTask;
        }
        catch (Exception e)
        {
            return Task.FromException(e);
        }
    }

    /// <summary>Finishes every part and moves it to its final name; later parts get "name (part N).pst", never overwriting a file.</summary>
    public Task<PstExportResult> CompleteAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            EnsureOpen();
            cancellationToken.ThrowIfCancellationRequested();
            current.Finish();
            var result = new List<PstExportPart>();
            for (var i = 0; i < parts.Count; i++)
            {
                var target = i == 0 ? path : PartName(i + 1);
                File.Move(parts[i].TempPath, target, overwrite: i == 0);
                result.Add(new PstExportPart(target, parts[i].Length, parts[i].Messages));
            }
            completed = true;
            return Task.FromResult(new PstExportResult(result));
        }
        catch (Exception e)
        {
            return Task.FromException<PstExportResult>(e);
        }
    }

    private string PartName(int number)
    {
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path) is { Length: > 0 } e ? e : ".pst";
        var candidate = Path.Combine(dir, $"{stem} (part {number}){ext}");
        for (var k = 2; File.Exists(candidate) || Directory.Exists(candidate); k++)
            candidate = Path.Combine(dir, $"{stem} (part {number}) ({k}){ext}");
        return candidate;
    }

    /// <summary>Closes the files; without a successful Complete, every temporary part is deleted. Never throws.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var part in parts)
        {
            try { part.Dispose(); } catch { }
            try { if (File.Exists(part.TempPath)) File.Delete(part.TempPath); } catch { }
        }
    }
}
