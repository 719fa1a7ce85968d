/*
 * Runs notification sends on one background task, so callers only wait on a returned task.
 * EnqueueAsync puts a job into a bounded channel. WorkAsync takes jobs one at a time and calls
 * each sender in order. For each sender it appends one JSON line to a daily file, prunes old files
 * and reports failures through the callback, then completes the caller's task with the receipts.
 * DisposeAsync closes the channel, cancels sends and waits for the worker.
 */
using System.Text.Json;
using System.Threading.Channels;

namespace WebSiteMonitor.Core;

/// <summary>UIを止めずに通知を1件ずつ送信するバックグラウンドキュー。</summary>
public sealed class NotificationQueue : IAsyncDisposable
{
    /// <summary>
    /// Capacity is 64 with a single reader. In Wait mode, TryWrite returns false when the channel
    /// is full rather than dropping an older job.
    /// </summary>
    private readonly Channel<Job> jobs = Channel.CreateBounded<Job>(new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    private readonly CancellationTokenSource ending = new();
    private readonly Func<int> retentionDays;
    private readonly Action<string> reportError;
    private readonly string directory;
    private readonly Task worker;
    private Task? disposal;

    public NotificationQueue(string dataDirectory, Func<int> retentionDays, Action<string> reportError)
    {
        directory = Path.Combine(dataDirectory, "logs", "notifications");
        this.retentionDays = retentionDays; this.reportError = reportError;
        worker = Task.Run(WorkAsync);
    }

    public Task<IReadOnlyList<NotificationReceipt>> EnqueueAsync(NotificationMessage message, params INotificationSender[] senders)
    {
        // Continuations run asynchronously, so code awaiting the receipts does not run inline on
        // the worker loop.
        var completion = new TaskCompletionSource<IReadOnlyList<NotificationReceipt>>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!jobs.Writer.TryWrite(new Job(message, senders, completion)))
            throw new InvalidOperationException("通知キューが満杯、または終了処理中です。");
        return completion.Task;
    }

    private async Task WorkAsync()
    {
        // After StopAsync completes the writer, this loop still drains jobs already queued. Their
        // senders then get "Canceled" receipts, so every accepted job's task is completed.
        await foreach (var job in jobs.Reader.ReadAllAsync())
        {
            var results = new List<NotificationReceipt>();
            foreach (var sender in job.Senders)
            {
                NotificationReceipt receipt;
                // Cancellation is checked before each sender, so after disposal the remaining
                // senders are not called. Other exceptions, a sender's own time-out among them,
                // become "SenderError", and the loop keeps running.
                try { ending.Token.ThrowIfCancellationRequested(); receipt = await sender.SendAsync(job.Message, ending.Token); }
                catch (OperationCanceledException) when (ending.IsCancellationRequested) { receipt = new(false, "Canceled"); } catch { receipt = new(false, "SenderError"); }
                results.Add(receipt);
                try
                {
                    var now = DateTimeOffset.Now;
                    Directory.CreateDirectory(directory);
                    var record = new { TimestampLocal = now, NotificationId = job.Message.Id, MonitorId = job.Message.MonitorId, Recovery = job.Message.Recovery, Test = job.Message.Test, Channel = sender.Channel, Accepted = receipt.Accepted, Outcome = receipt.Outcome };
                    // The file name uses the UTC date while the record holds local time, so a line
                    // can land in a file dated differently from its timestamp.
                    await File.AppendAllTextAsync(Path.Combine(directory, now.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl"), JsonSerializer.Serialize(record) + "\n");
                    // 現在日を含めた日数だけ保持する。
                    var oldest = DateTime.UtcNow.Date.AddDays(1 - Math.Clamp(retentionDays(), 1, 3650));
                    // With a retention of 7, oldest is today minus 6 days, so files for today and
                    // the six days before are kept. Files whose names are not dates are never
                    // deleted.
                    foreach (var file in Directory.EnumerateFiles(directory, "*.jsonl"))
                        if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day) && day < oldest)
                            File.Delete(file);
                }
                catch { SafeReport(TextCatalog.T("通知結果ログを保存できません。")); }
                // Cancellation is expected during shutdown, so it is logged but not reported.
                if (!receipt.Accepted && receipt.Outcome != "Canceled") SafeReport(TextCatalog.F("Notification.Failed", sender.Channel, receipt.Outcome));
            }
            job.Completion.TrySetResult(results);
        }
    }
    private void SafeReport(string error) { try { reportError(error); } catch { } }
    /// <summary>
    /// The first call's stop task is cached, so repeated disposals await the same shutdown.
    /// </summary>
    public ValueTask DisposeAsync() => new(disposal ??= StopAsync());
    private async Task StopAsync()
    {
        jobs.Writer.TryComplete();
        ending.Cancel();
        await worker;
        ending.Dispose();
    }
    private sealed record Job(NotificationMessage Message, IReadOnlyList<INotificationSender> Senders, TaskCompletionSource<IReadOnlyList<NotificationReceipt>> Completion);
}
