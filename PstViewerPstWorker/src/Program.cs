/*
 * Runs one indexing job in its own process, and every frame the parent reads goes through Send,
 * which writes one serialised WorkerMessage per line. Folder batches, message batches and progress
 * reports are written as the reader produces them, and a single result or error frame comes last.
 * The _output writer must be set before any frame is sent, which is why Main opens standard output
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Contracts;
using PstViewer.Infrastructure.Pst;
using PstViewer.Infrastructure.Storage;

namespace PstViewer.PstWorker
{
    /// <summary>
    /// The isolated PST worker that WorkerPstReader starts: one Base64 request line on standard input,
    /// DirectPstReader over the working copy, WorkerProtocol frames on standard output.
    /// Exit code 0 after a result frame, 1 after an error frame.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Held around each write so a frame from one callback cannot be split by a frame from
        /// another.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Until Main replaces it, frames are dropped rather than throwing.
        /// </summary>
        private static TextWriter _output = TextWriter.Null;

        public static async Task<int> Main()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // No byte order mark, so the first frame starts with its own text. AutoFlush pushes
            // each frame out as soon as it is written.
            _output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            SerilogDiagnosticLogger? logger = null;
            try
            {
                logger = new SerilogDiagnosticLogger();
                // Only the first line of standard input is read.
                string? line = await new StreamReader(Console.OpenStandardInput(), Encoding.UTF8).ReadLineAsync();
                // Goes to the catch below, so the parent gets an error frame and exit code 1.
                if (string.IsNullOrWhiteSpace(line)) throw new InvalidDataException("The PST worker received no request.");
                IndexStoreRequest request = WorkerProtocol.DeserializeRequest(line);
                logger.SetCase(request.CaseRootPath, request.CaseId);
                // With CancellationToken.None, nothing inside the worker cancels the indexing.
                // Each batch is copied into a new list before it is framed.
                IndexResult result = await new DirectPstReader(logger).IndexStoreAsync(
                    request,
                    folders => Send(new WorkerMessage { Type = "folders", Folders = new List<FolderDto>(folders) }),
                    messages => Send(new WorkerMessage { Type = "messages", Messages = new List<MessageDto>(messages) }),
                    new FrameProgress(),
                    null!,
                    CancellationToken.None);
                // Written only after IndexStoreAsync returns, so it follows every batch and
                // progress frame.
                await Send(new WorkerMessage { Type = "result", Result = result });
                return 0;
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the parent.
                await Send(new WorkerMessage { Type = "error", Error = ex.Message });
                return 1;
            }
            finally
            {
                logger?.Dispose();
            }
        }

        private static Task Send(WorkerMessage message)
        {
            string frame = WorkerProtocol.SerializeMessage(message);
            // The write happens synchronously, and the task is already complete when it is
            // returned.
            lock (Gate) _output.WriteLine(frame);
            return Task.CompletedTask;
        }

        /// <summary>Writes each report at once (Progress&lt;T&gt; would post them later, out of order).</summary>
        private sealed class FrameProgress : IProgress<IndexProgress>
        {
            /// <summary>
            /// The returned task is already complete, so ignoring it loses nothing.
            /// </summary>
            public void Report(IndexProgress value) => Send(new WorkerMessage { Type = "progress", Progress = value });
        }
    }
}
