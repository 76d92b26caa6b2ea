using PrintSplitter.Application;
using PrintSplitter.Infrastructure;

namespace PrintSplitter.Tests.Infrastructure;

public class SqliteOutboxTests
{
    [Fact]
    public async Task Feedback_waits_for_consent_then_moves_from_pending_to_its_receipt()
    {
        using var data = new DataRoot();
        var outbox = new SqliteUserFeedbackOutbox(data.Root);
        await outbox.InitializeAsync();
        var binding = new UserFeedbackOutboxBinding(new string('A', 64), Guid.NewGuid(), "consent-1");
        var submission = new UserFeedbackSubmission(1, Guid.NewGuid(), "1.2.3", default, [default(FeedbackAction)], default, default, null);
        Assert.False(await outbox.EnqueueAsync(binding, submission));

        await outbox.EnableAsync(binding);
        Assert.True(await outbox.EnqueueAsync(binding, submission));
        Assert.Equal(submission.SubmissionId, Assert.Single(await outbox.PeekAsync(binding)).Submission.SubmissionId);
        await outbox.FailedAsync(binding, submission.SubmissionId);
        Assert.Empty(await outbox.PeekAsync(binding));
        Assert.Single(await outbox.ListPendingAsync(binding));

        var receipt = new UserFeedbackReceipt(1, submission.SubmissionId, Guid.NewGuid(),
            UserFeedbackTransportContract.RequestHash(binding.GrantId, binding.ConsentVersion, submission), DateTimeOffset.UtcNow);
        Assert.Equal("FEEDBACK_RECEIPT_MISMATCH", (await Assert.ThrowsAsync<InvalidDataException>(() =>
            outbox.AcknowledgeAsync(binding, receipt with { RequestHash = new string('0', 64) }))).Message);
        await outbox.AcknowledgeAsync(binding, receipt);
        Assert.Empty(await outbox.ListPendingAsync(binding));
        Assert.Equal(receipt, Assert.Single(await outbox.ReadReceiptsAsync(binding)).Receipt);
        Assert.Equal("FEEDBACK_BINDING_MISMATCH", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            outbox.PeekAsync(binding with { GrantId = Guid.NewGuid() }))).Message);
    }

    [Fact]
    public async Task Followup_moves_from_pending_to_a_receipt_that_reads_back_and_refuses_a_conflicting_one()
    {
        using var data = new DataRoot();
        var outbox = new SqliteUserFeedbackFollowupOutbox(data.Root);
        await outbox.InitializeAsync();
        var binding = new UserFeedbackOutboxBinding(new string('A', 64), Guid.NewGuid(), "consent-1");
        var original = new UserFeedbackReceipt(1, Guid.NewGuid(), Guid.NewGuid(), new string('C', 64), DateTimeOffset.UtcNow.AddMinutes(-1));
        var business = new UserFeedbackFollowupBusiness(original, Guid.NewGuid(), 1, "1.2.4", default);
        await outbox.EnableAsync(binding);
        Assert.True(await outbox.EnqueueAsync(binding, business));
        Assert.Equal(business.FollowupId, Assert.Single(await outbox.PeekAsync(binding)).Business.FollowupId);

        var receipt = new UserFeedbackFollowupReceipt(1, business.FollowupId,
            UserFeedbackFollowupContract.RequestHash(business.ForHash(binding)), DateTimeOffset.UtcNow);
        await outbox.AcknowledgeAsync(binding, receipt);
        Assert.Empty(await outbox.ListPendingAsync(binding));
        Assert.Equal(receipt, Assert.Single(await outbox.ReadReceiptsAsync(binding)).Receipt);
        await Assert.ThrowsAsync<InvalidDataException>(() => outbox.AcknowledgeAsync(binding, receipt with { ReceivedAtUtc = receipt.ReceivedAtUtc.AddSeconds(1) }));
    }

    [Fact]
    public async Task Diagnostics_are_queued_only_with_consent_deduplicated_retried_and_acknowledged()
    {
        using var data = new DataRoot();
        var outbox = new SqliteDiagnosticOutbox(data.Root);
        await outbox.InitializeAsync();
        DiagnosticEvent Event() => new(1, Guid.NewGuid(), "1.2.3", "10.0.19045", DiagnosticErrorCode.SpoolerUnavailable, [], null, null,
            default, null, null);
        var first = Event();
        Assert.False(await outbox.EnqueueAsync(first));

        await outbox.EnableAsync();
        Assert.True(await outbox.EnqueueAsync(first));
        Assert.True(await outbox.EnqueueAsync(Event()));
        Assert.Equal(2, Assert.Single(await outbox.PeekAsync()).Occurrences);
        await outbox.FailedAsync(first.EventId);
        Assert.Empty(await outbox.PeekAsync());
        await outbox.AcknowledgeAsync(first.EventId);
        Assert.Equal(0, (await outbox.StatsAsync()).Pending);
        await outbox.DisableAndClearAsync();
        Assert.False((await outbox.StatsAsync()).Enabled);
    }
}
