/*
 * IndexStoreAsync starts the worker executable, writes one serialized request line to its standard
 * input and closes it. It then reads framed lines from standard output until a result or error
 * message arrives. Progress lines go to the IProgress sink, while folder and message batches first
 * wait on the pause gate and then await the caller's callbacks. Unframed stdout lines and stderr
 * text are gathered into the exception raised when output ends without a result. Cancellation,
 * five minutes of silence or any failure kills the worker; cancellation returns a Cancelled
 * result, and other failures are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Contracts;

namespace PstViewer.Infrastructure.Pst
{
    /// <summary>
    /// Runs XstReader inside a separate x64 worker process. If that process crashes, hangs or is
    /// cancelled, it is stopped while the host process remains alive.
    /// </summary>
    public sealed class WorkerPstReader : IMailStoreReader
    {
        private const string WorkerFileName = "PstViewer.PstWorker.exe";
        private readonly IDiagnosticLogger _logger;
        private readonly string _workerPath;

        public WorkerPstReader(IDiagnosticLogger logger, string? applicationBase)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // A null application base falls back to the current AppDomain's base directory.
            _workerPath = Path.Combine(applicationBase ?? AppDomain.CurrentDomain.BaseDirectory, WorkerFileName);
        }

        public ReaderEnvironmentStatus DetectEnvironment()
        {
            // Availability needs both a 64-bit host and the worker file; the Version text is fixed
            // rather than read from the worker.
            var available = Environment.Is64BitProcess && File.Exists(_workerPath);
            return new ReaderEnvironmentStatus
            {
                IsAvailable = available,
                Bitness = Environment.Is64BitProcess ? "x64" : "unsupported",
                Version = "XstReader.Api 1.0.6 isolated worker",
                Message = available
                    ? "Restartable x64 PST worker ready. Classic Outlook is not required."
                    : "The x64 PST worker executable is missing or the application is not running as x64."
            };
        }

        public async Task<IndexResult> IndexStoreAsync(
            IndexStoreRequest request,
            Func<IReadOnlyList<FolderDto>, Task> folderBatch,
            Func<IReadOnlyList<MessageDto>, Task> messageBatch,
            IProgress<IndexProgress>? progress,
            ManualResetEventSlim pauseGate,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (!File.Exists(_workerPath))
            {
                throw new FileNotFoundException("The isolated PST worker was not found.", _workerPath);
            }

            var errors = new StringBuilder();
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = _workerPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false),
                WorkingDirectory = Path.GetDirectoryName(_workerPath)
            };
            // Standard error is gathered so the text can be added to the exception when the worker
            // stops without a result. Its event thread and the read loop both append, under a lock.
            process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (errors) errors.AppendLine(e.Data); };

            try
            {
                if (!process.Start()) throw new InvalidOperationException("Windows could not start the PST worker.");
                // Standard error is read asynchronously, starting before the request is sent, so a
                // full stderr pipe cannot stall the worker while stdout is read here.
                process.BeginErrorReadLine();
                await process.StandardInput.WriteLineAsync(WorkerProtocol.SerializeRequest(request)).ConfigureAwait(false);
                // Closing standard input marks the end of the single request line for the worker.
                process.StandardInput.Close();

                // The registration kills the worker on cancellation. The same token cancels the
                // pending read's delay, and the resulting OperationCanceledException becomes a
                // Cancelled result.
                using (var stopOnCancel = cancellationToken.Register(() => TryKill(process)))
                {
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var line = await ReadWorkerLineAsync(process, cancellationToken).ConfigureAwait(false);
                        // Null means standard output closed without a result, which leads to the
                        // unexpected-exit exception below.
                        if (line == null) break;
                        if (!WorkerProtocol.TryDeserializeMessage(line, out var message))
                        {
                            // Unframed output is kept for the failure message rather than ending
                            // the loop.
                            lock (errors) errors.AppendLine(line);
                            continue;
                        }

                        // Message types not listed here are skipped without error.
                        switch (message.Type)
                        {
                            case "progress":
                                // Progress is reported even while paused; only batch delivery
                                // waits on the gate.
                                progress?.Report(message.Progress!);
                                break;
                            case "folders":
                                WaitForResume(pauseGate, cancellationToken);
                                await folderBatch(message.Folders ?? new List<FolderDto>()).ConfigureAwait(false);
                                break;
                            case "messages":
                                WaitForResume(pauseGate, cancellationToken);
                                await messageBatch(message.Messages ?? new List<MessageDto>()).ConfigureAwait(false);
                                break;
                            case "result":
                                return message.Result ?? new IndexResult { Success = false, Message = "The PST worker returned no result." };
                            case "error":
                                // The general catch below kills the worker, logs this exception
                                // and rethrows it.
                                throw new InvalidOperationException(message.Error ?? "The PST worker reported an unknown error.");
                        }
                    }
                }

                // Waiting for exit makes ExitCode readable; CancellationToken.None keeps this wait
                // from being skipped.
                await Task.Run(() => process.WaitForExit(), CancellationToken.None).ConfigureAwait(false);
                throw new InvalidOperationException(
                    "The PST worker stopped unexpectedly (exit code " + process.ExitCode + "). " + errors.ToString().Trim());
            }
            catch (OperationCanceledException)
            {
                // This is also reached when a paused wait is cancelled; the worker is stopped and
                // a Cancelled result is returned instead of throwing.
                TryKill(process);
                return new IndexResult { Cancelled = true, Message = "PST indexing was cancelled and the worker was stopped." };
            }
            catch (Exception ex)
            {
                // A TimeoutException from a silent worker ends here too: the worker is killed, the
                // failure is logged with the case id, and the exception is rethrown.
                TryKill(process);
                _logger.Error("PST_WORKER_FAILED", "IndexStore", ex, caseId: request.CaseId);
                throw;
            }
        }

        /// <summary>
        /// Blocks the calling thread while the gate is reset; cancellation during the wait throws
        /// OperationCanceledException.
        /// </summary>
        private static void WaitForResume(ManualResetEventSlim? pauseGate, CancellationToken token)
        {
            pauseGate?.Wait(token);
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Each line gets its own five-minute window. A read abandoned by a timeout or by
        /// cancellation stays pending until the worker is killed.
        /// </summary>
        private static async Task<string?> ReadWorkerLineAsync(Process process, CancellationToken token)
        {
            var read = process.StandardOutput.ReadLineAsync();
            var completed = await Task.WhenAny(read, Task.Delay(TimeSpan.FromMinutes(5), token)).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(completed, read))
            {
                throw new TimeoutException("The PST worker produced no output for five minutes and was stopped.");
            }
            return await read.ConfigureAwait(false);
        }

        private static void TryKill(Process process)
        {
            // Failures are ignored because the worker may already have exited between the check
            // and Kill.
            try { if (process != null && !process.HasExited) process.Kill(); }
            catch { }
        }
    }
}
