/*
 * Checks the SQLite case repository through the IndexedCase fixture, each test on a fresh case
 * holding the two seeded messages. The tests cover folder and message storage, and full-text
 * search over subject, body, attachment name and recipient. They also cover column filters, review
 * updates, all-or-nothing batches, rebuilding a full-text table that lost rows, and clearing one
 * source. Results are compared as subject lists, so their order is part of what is asserted.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using PstViewer.Domain;
using Xunit;

namespace PstViewer.Tests.Storage
{
    public class SqliteCaseRepositoryTests
    {
        [Fact]
        public void StoresFolderAndMessageBatch_AndFindsMessageByFullTextAndFilters()
        {
            using var index = new IndexedCase();

            Assert.Equal(new[] { @"Top\Inbox", @"Top\Sent" }, index.Repository.GetFolders("S1").Select(f => f.FolderPath));
            // The collected warnings serve as the failure message, so a missing full-text module
            // shows why search is unavailable.
            Assert.True(index.Repository.FullTextSearchAvailable, string.Join("; ", index.Warnings));
            Assert.Equal(new[] { "Quarterly budget" }, index.Search(new SearchCriteria { Text = "zebra" }));
            // A partial FromAddress still matches, so the sender filter is not an exact
            // comparison.
            Assert.Equal(new[] { "Quarterly budget" }, index.Search(new SearchCriteria { FolderKey = "F1", HasAttachments = true, FromAddress = "alice@" }));
            Assert.Empty(index.Warnings);
        }

        [Theory]
        [InlineData("BUDGET", "Quarterly budget")]        // subject, any case
        [InlineData("plan.xlsx", "Quarterly budget")]     // attachment name
        [InlineData("bob@example.com", "Lunch,Quarterly budget")] // recipient, newest first
        [InlineData("zebra noon", "")]                    // terms are ANDed
        [InlineData("zebra\" OR", "")]                     // quotes and operators are plain text, no FTS error
        public void FullTextSearch_MatchesEveryIndexedColumn_AndAllTerms(string text, string expected)
        {
            using var index = new IndexedCase();

            // Subjects are joined with commas, and an empty string means no match. The recipient
            // row expects the 12 March message before the 10 March one.
            Assert.Equal(expected, string.Join(",", index.Search(new SearchCriteria { Text = text })));
            Assert.Empty(index.Warnings);
        }

        [Theory]
        [InlineData(null, "2024-03-10", null, null, "Quarterly budget")] // the end day is included to 23:59
        [InlineData("2024-03-11", null, null, null, "Lunch")]
        [InlineData(null, null, false, null, "Lunch")]
        [InlineData(null, null, null, "F2", "Lunch")]
        [InlineData("2024-03-11", null, true, null, "")]
        public void Search_FiltersByDateAttachmentsAndFolder(string? from, string? to, bool? hasAttachments, string? folderKey, string expected)
        {
            using var index = new IndexedCase();

            // Worked case: DateToUtc 2024-03-10 is midnight UTC, yet the message received at 23:30
            // that day is found, so the end day is covered whole. The last row combines a start of
            // 11 March with attachments required, which excludes both messages.
            var found = index.Search(new SearchCriteria { DateFromUtc = Utc(from), DateToUtc = Utc(to), HasAttachments = hasAttachments, FolderKey = folderKey });

            Assert.Equal(expected, string.Join(",", found));
        }

        [Fact]
        public void UpdateReview_MarksTheMessage_AndRefusesAMissingOne()
        {
            using var index = new IndexedCase();
            // The row id is read back from a search because the database assigns it.
            var id = index.Repository.SearchMessages(new SearchCriteria { Text = "zebra" }).Single().Id;

            index.Repository.UpdateReview(new MessageReviewUpdate { MessageId = id, ReviewState = ReviewState.Relevant, IsBookmarked = true, Tags = "key" });

            Assert.Equal(new[] { "Quarterly budget" }, index.Search(new SearchCriteria { ReviewState = ReviewState.Relevant, BookmarkedOnly = true }));
            // An id with no matching row makes the update throw instead of silently doing nothing.
            Assert.Throws<InvalidOperationException>(() => index.Repository.UpdateReview(new MessageReviewUpdate { MessageId = id + 100 }));
        }

        [Fact]
        public void MessageBatch_WithARepeatedEntryId_IsRolledBackWhole()
        {
            using var index = new IndexedCase();
            var when = new DateTime(2024, 4, 1, 0, 0, 0, DateTimeKind.Utc);

            // E3 is new, but E1 repeats a seeded entry id; the exception together with the
            // unchanged count of 2 shows that E3 was not kept either.
            Assert.Throws<SQLiteException>(() => index.Repository.InsertMessageBatch(new[]
            {
                IndexedCase.Message("E3", "F1", "New one", "x", "dave@example.com", when, null),
                IndexedCase.Message("E1", "F1", "Duplicate", "x", "dave@example.com", when, null)
            }));

            Assert.Equal(2, index.Repository.GetMessages("S1").Count);
        }

        [Fact]
        public void ReopenedIndex_RebuildsAFullTextIndexThatLostRows()
        {
            using var index = new IndexedCase();
            // A separate raw connection empties the full-text table directly, leaving the message
            // rows intact.
            using (var connection = new SQLiteConnection("Data Source=" + CasePaths.Database(index.Case.RootPath)))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM MessagesFts;";
                command.ExecuteNonQuery();
            }

            // Opening the case again through the factory must notice the emptied full-text table
            // and refill it, so the body word is found again.
            using var reopened = index.Factory.Create(index.Case.RootPath);

            Assert.Single(reopened.SearchMessages(new SearchCriteria { Text = "zebra" }));
        }

        [Fact]
        public void ClearSourceIndex_RemovesFoldersMessagesAndTheirFullTextRows()
        {
            using var index = new IndexedCase();

            index.Repository.ClearSourceIndex("S1");

            Assert.Empty(index.Repository.GetFolders("S1"));
            Assert.Empty(index.Repository.GetMessages("S1"));
            Assert.Empty(index.Search(new SearchCriteria { Text = "zebra" }));
        }

        /// <summary>
        /// Parses a yyyy-MM-dd day as midnight UTC with Kind set to Utc; null passes through as no
        /// bound.
        /// </summary>
        private static DateTime? Utc(string? day) => day == null ? null
            : DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }
}
