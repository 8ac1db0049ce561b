/*
 * Tests the resend store for failed migration items. Marking puts each kind of item into its own
 * list, and a failed item waits longer after each failed retry and gives up after its limit. The
 * store lists ready items, marks items pending, drops resolved ones and survives an XML round
 * trip. Every test starts from StoreWithOneOfEach, whose four items are all Failed with no retries
 * yet.
 */
using ResendFailed;
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;

namespace Tests
{
    public class ResendFailedTests
    {
        // Mail and calendar take the same argument types, so calendar has its own name.
        private static ResendFailedItemsStore StoreWithOneOfEach()
        {
            // Builds a store with one item per list: mail m1 and contact c1 are Graph items,
            // calendar e1 and task t1 are EWS items, and AllItems returns them in that order.
            ResendFailedItemsStore store = new ResendFailedItemsStore { MigrationJobId = "job-1" };
            // sentDate is a named argument in the middle of the list, so the arguments after it
            // are still matched by position.
            MigrationItemMarker.MarkFailed(store, "m1", "inbox", "inbox-d", "Hello", sentDate: DateTime.UtcNow, "a@src", "a@dst", FailureErrorCode.Timeout, "timed out");
            MigrationItemMarker.MarkFailed(store, "c1", "contacts", "contacts-d", "Bob", "bob@src", "a@src", "a@dst", FailureErrorCode.DuplicateItem, "exists");
            MigrationItemMarker.MarkCalendarFailed(store, "e1", "calendar", "calendar-d", "Review", DateTime.UtcNow, "a@src", "a@dst", FailureErrorCode.NetworkError, "reset", "503");
            MigrationItemMarker.MarkFailed(store, "t1", "tasks", "tasks-d", "Ship it", "a@src", "a@dst", FailureErrorCode.Unknown, "boom");
            return store;
        }

        [Fact]
        public void EachItemKindIsMarkedIntoItsOwnList()
        {
            ResendFailedItemsStore store = StoreWithOneOfEach();
            Assert.Equal(4, store.TotalCount);
            GraphItemIdentity mail = store.MailItems[0].Identity;
            Assert.Equal(("m1", "inbox", "inbox-d"), (mail.GraphId, mail.SourceFolderId, mail.TargetFolderId));
            Assert.Equal("c1", store.ContactItems[0].Identity.GraphId);
            Assert.Equal(("e1", "503"), (store.CalendarItems[0].Identity.EwsItemId, store.CalendarItems[0].RawResponseCode));
            Assert.Equal("t1", store.TaskItems[0].Identity.EwsItemId);
            Assert.Equal(new[] { "Hello", "Bob", "Review", "Ship it" }, store.AllItems().Select(i => i.DisplayLabel));
            Assert.Equal(new[] { MigrationApi.Graph, MigrationApi.Graph, MigrationApi.EWS, MigrationApi.EWS }, store.AllItems().Select(i => i.Api));
            Assert.All(store.AllItems(), i => Assert.Equal((ResendStatus.Failed, 0, "a@src", "a@dst"), (i.Status, i.RetryCount, i.SourceMailbox, i.TargetMailbox)));
        }

        [Fact]
        public void RetryFailuresWaitLongerEachTimeThenGiveUp()
        {
            FailedItemBase item = StoreWithOneOfEach().MailItems[0];
            Assert.True(item.CanRetry && item.IsReadyForRetry);

            // After one failed retry the item keeps its Failed status but is not ready until
            // NextRetryAfter. The second wait is more than a minute longer than the first, and
            // with the default limit the third failure makes the item GivenUp.
            item.RecordRetryFailure(FailureErrorCode.ThrottlingDelay, "429", "429");
            TimeSpan firstWait = item.NextRetryAfter.Value - DateTime.UtcNow;
            Assert.True(item.CanRetry);
            Assert.False(item.IsReadyForRetry);
            item.RecordRetryFailure(FailureErrorCode.ThrottlingDelay, "429 again");
            Assert.True(item.NextRetryAfter.Value - DateTime.UtcNow > firstWait + TimeSpan.FromMinutes(1));
            Assert.Equal((ResendStatus.Failed, 2, "429 again"), (item.Status, item.RetryCount, item.ErrorMessage));

            item.RecordRetryFailure(FailureErrorCode.ThrottlingDelay, "429 last");
            Assert.Equal(ResendStatus.GivenUp, item.Status);
            Assert.False(item.CanRetry);

            // A success after a failure clears the retry time but keeps the retry count at 1, and
            // a succeeded item can no longer be retried.
            FailedItemBase other = StoreWithOneOfEach().TaskItems[0];
            other.RecordRetryFailure(FailureErrorCode.Timeout, "slow");
            other.RecordSuccess();
            Assert.Equal((ResendStatus.Success, null, 1), (other.Status, other.NextRetryAfter, other.RetryCount));
            Assert.False(other.CanRetry);
        }

        [Fact]
        public void StoreListsReadyItemsMarksPendingAndClearsResolved()
        {
            ResendFailedItemsStore store = StoreWithOneOfEach();
            // Sets up one item per outcome: the contact waits for its retry time, the calendar
            // item succeeds, and the task gives up because its limit is lowered to 1 before its
            // first failure.
            store.ContactItems[0].RecordRetryFailure(FailureErrorCode.Timeout, "wait");
            store.CalendarItems[0].RecordSuccess();
            store.TaskItems[0].MaxRetries = 1;
            store.TaskItems[0].RecordRetryFailure(FailureErrorCode.Unknown, "again");

            Assert.Equal(new[] { "m1" }, store.ReadyForResend.Select(i => ((FailedMailItem)i).Identity.GraphId));
            // MarkAllPending changes only the two Failed items, leaving Success and GivenUp as
            // they are. The waiting contact is still not ready, so exactly one item remains ready.
            store.MarkAllPending();
            Assert.Equal(new[] { ResendStatus.Pending, ResendStatus.Pending, ResendStatus.Success, ResendStatus.GivenUp }, store.AllItems().Select(i => i.Status));
            Assert.Single(store.ReadyForResend);

            // ClearResolved removes only the succeeded calendar item; the given-up task stays,
            // leaving 3 items.
            store.ClearResolved();
            Assert.Equal(3, store.TotalCount);
            Assert.Empty(store.CalendarItems);
        }

        [Fact]
        public void StoreRoundTripsThroughXml()
        {
            ResendFailedItemsStore store = StoreWithOneOfEach();
            // The contact gets a retry time first so that a set NextRetryAfter is compared after
            // reading back, while the mail item checks that an unset one reads back as null.
            store.ContactItems[0].RecordRetryFailure(FailureErrorCode.Timeout, "wait");
            XmlSerializer serializer = new XmlSerializer(typeof(ResendFailedItemsStore));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, store);

            ResendFailedItemsStore read = (ResendFailedItemsStore)serializer.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal("job-1", read.MigrationJobId);
            Assert.Equal(store.AllItems().Select(i => (i.Id, i.ItemType, i.Api, i.Status, i.ErrorCode, i.DisplayLabel, i.RetryCount)),
                         read.AllItems().Select(i => (i.Id, i.ItemType, i.Api, i.Status, i.ErrorCode, i.DisplayLabel, i.RetryCount)));
            Assert.Equal("inbox-d", read.MailItems[0].Identity.TargetFolderId);
            Assert.Equal("calendar-d", read.CalendarItems[0].Identity.TargetFolderId);
            Assert.Equal(store.ContactItems[0].NextRetryAfter, read.ContactItems[0].NextRetryAfter);
            Assert.Null(read.MailItems[0].NextRetryAfter);
        }
    }
}
