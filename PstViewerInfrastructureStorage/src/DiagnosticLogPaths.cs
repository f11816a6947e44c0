/*
 * Defines where diagnostic logs live: one global folder under the user's local application data,
 * and a per-case file in the case's Logs folder. The "-.log" names are templates that Serilog's
 * daily rolling turns into dated files, which GlobalSearchPattern matches.
 */
using System;
using System.IO;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Storage
{
    public static class DiagnosticLogPaths
    {
        public const string GlobalFilePattern = "PstViewer-Diagnostics-.log";
        public const string GlobalSearchPattern = "PstViewer-Diagnostics-*.log";
        public const string CaseFilePattern = "CaseActivity-.log";

        public static string GlobalFolder
        {
            get
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "SelnoTo", "PstViewer", "Logs");
            }
        }

        public static string GlobalFilePath => Path.Combine(GlobalFolder, GlobalFilePattern);

        public static string CaseFilePath(string caseRoot)
        {
            if (string.IsNullOrWhiteSpace(caseRoot)) throw new ArgumentNullException("caseRoot");
            return Path.Combine(CasePaths.Logs(Path.GetFullPath(caseRoot)), CaseFilePattern);
        }
    }
}
