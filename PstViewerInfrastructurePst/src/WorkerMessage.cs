/*
 * Holds one framed worker message: Type picks which payload property is read, as the reader's
 * switch does for progress, folders, messages, result and error.
 */
using System.Collections.Generic;
using PstViewer.Application;
using PstViewer.Contracts;

namespace PstViewer.Infrastructure.Pst
{
    public sealed class WorkerMessage
    {
        public string? Type { get; set; }
        public IndexProgress? Progress { get; set; }
        public List<FolderDto>? Folders { get; set; }
        public List<MessageDto>? Messages { get; set; }
        public IndexResult? Result { get; set; }
        public string? Error { get; set; }
    }
}
