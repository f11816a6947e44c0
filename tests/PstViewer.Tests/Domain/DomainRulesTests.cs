/*
 * Pins the domain rules with xUnit: cleaning export file names and numbering taken ones, binding
 * an export destination to its container folder, and deriving an audit record's category and
 * outcome from its event code and level.
 */
using System;
using System.IO;
using PstViewer.Domain;
using Xunit;

namespace PstViewer.Tests.Domain
{
    public class DomainRulesTests
    {
        [Theory]
        [InlineData("a/b", "a_b")]
        [InlineData("a\tb\u0001c", "a_b_c")]
        [InlineData("  many   spaces  ", "many spaces")]
        [InlineData(" ..hidden.. ", "hidden")]
        [InlineData("...", "fb")]
        [InlineData(null, "fb")]
        public void Sanitize_ReplacesBadCharactersAndFallsBackWhenNothingRemains(string? name, string expected)
        {
            // Control and path characters each become '_', runs of spaces collapse to one, outer
            // dots and spaces are trimmed, and a name left empty or null takes the fallback.
            Assert.Equal(expected, FileNamePolicy.Sanitize(name, "fb"));
        }

        [Fact]
        public void Sanitize_CutsALongNameToTheLimit_KeepingTheExtension()
        {
            var cut = FileNamePolicy.Sanitize(new string('x', 200) + ".pdf");

            // 200 x's plus ".pdf" is 204 characters; the expected result is 176 x's plus ".pdf",
            // which is 180, so the extension survives whole.
            Assert.Equal(new string('x', 176) + ".pdf", cut);
        }

        [Fact]
        public void UniquePath_CreatesTheFolder_AndNumbersATakenName()
        {
            using var temp = new TempFolder();
            var folder = Path.Combine(temp.Path, "new");

            // The folder "new" does not exist yet, so the first call has to create it; writing the
            // file then makes that name taken for the second call.
            var first = FileNamePolicy.UniquePath(folder, "a/b.pdf");
            File.WriteAllText(first, "");
            var second = FileNamePolicy.UniquePath(folder, "a/b.pdf");

            Assert.Equal(Path.Combine(folder, "a_b.pdf"), first);
            Assert.Equal(Path.Combine(folder, "a_b (2).pdf"), second);
        }

        [Theory]
        [InlineData("cases", "cases/PST Viewer Pro")]
        [InlineData("cases/PST Viewer Pro", "cases/PST Viewer Pro")]
        [InlineData("cases/pst viewer pro/", "cases/pst viewer pro")]
        [InlineData("cases/Exports", "cases/PST Viewer Pro")]
        [InlineData("cases/PST Viewer Pro/Reports", "cases/PST Viewer Pro")]
        [InlineData("/", "/PST Viewer Pro")]
        public void BindExportFolder_EndsInTheContainerFolder_SteppingOverLegacyNames(string destination, string expected)
        {
            var root = Path.GetTempPath();

            // The container name is appended unless the last segment already matches it without
            // regard to case, and that segment keeps its own casing; a trailing Exports is
            // replaced by the container name, and a Reports folder inside the container steps back
            // to it.
            Assert.Equal(Path.GetFullPath(Path.Combine(root, expected)), ExportPaths.BindExportFolder(Path.Combine(root, destination)));
        }

        [Theory]
        [InlineData("CASE_CREATED", "Information", "Case", "Completed")]
        [InlineData("PST_EXPORT_FAILED", "Information", "Evidence", "Failed")]
        [InlineData("SEARCH_RUN", "Error", "Search", "Failed")]
        [InlineData("MESSAGE_REVIEW_SAVED", "Information", "Review", "Completed")]
        [InlineData("PDF_EXPORT_CANCELLED", "Information", "Export", "Cancelled")]
        [InlineData("INDEX_STARTED", "Warning", "Operation", "Started")]
        [InlineData("INDEX_INCOMPLETE", "Information", "Operation", "Incomplete")]
        [InlineData("INDEX_DONE", "Warning", "Operation", "Warning")]
        public void AuditEvent_CategoryAndOutcome_FollowCodeAndLevel(string code, string level, string category, string outcome)
        {
            var record = new AuditEventRecord { EventCode = code, Level = level };

            // Category follows the code's prefix and outcome its suffix, but an Error level makes
            // SEARCH_RUN Failed, and a Warning level makes INDEX_DONE Warning while INDEX_STARTED
            // stays Started.
            Assert.Equal((category, outcome), (record.CategoryDisplay, record.OutcomeDisplay));
        }
    }
}
