using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using VelriVio.Launcher.Core.Download;
using VelriVio.Launcher.Core.Launch;
using VelriVio.Launcher.Core.Minecraft;
using VelriVio.StandIn;

namespace VelriVio.Launcher.Core.Tests;

public sealed class DownloadTests(StandInFixture fx) : IClassFixture<StandInFixture>, IAsyncLifetime
{
    readonly string _dir = Directory.CreateTempSubdirectory("vv-download-").FullName;
    readonly Faults _faults = new(new OfficialHostRouter(fx.Server.BaseUri));
    DownloadItem _a = null!, _b = null!;
    byte[] _aBytes = null!, _bBytes = null!;

    public async Task InitializeAsync()
    {
        // Two served jars: the client jar and the NeoForge installer.
        var files = await OfficialContent.FilesAsync();
        var client = files.First(f => f.Key.EndsWith("/client.jar"));
        var installer = files.First(f => f.Key.EndsWith("-installer.jar"));
        (_a, _aBytes) = (new DownloadItem(client.Key, "jars/a.jar", client.Value.Length, Sha1: Hashes.Sha1Hex(client.Value)), client.Value);
        (_b, _bBytes) = (new DownloadItem(installer.Key, "jars/b.jar", installer.Value.Length, Sha1: Hashes.Sha1Hex(installer.Value)), installer.Value);
    }

    public Task DisposeAsync()
    {
        Directory.Delete(_dir, true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Downloads_resume_a_partial_file_wait_out_a_503_as_told_and_keep_verified_files()
    {
        var log = new List<string>();
        // Backoff alone would wait 10 to 20 s: only Retry-After makes it 1 s.
        var manager = new DownloadManager(new HttpClient(_faults), new DownloadOptions { BaseDelay = TimeSpan.FromSeconds(20), Log = log.Add });
        var half = _aBytes.Length / 2;
        Directory.CreateDirectory(Path.Combine(_dir, "jars"));
        await File.WriteAllBytesAsync(Path.Combine(_dir, "jars", "a.jar.part"), _aBytes[..half]);
        _faults.Busy = _b.Url;

        using (var session = DownloadSession.Begin("test"))
        {
            await manager.DownloadAllAsync([_a, _b], _dir);
            Assert.Equal(_aBytes.Length - half + _bBytes.Length, session.BytesTransferred);
            Assert.Equal(1, session.Retries);
        }
        Assert.Equal(_aBytes, await File.ReadAllBytesAsync(Path.Combine(_dir, "jars", "a.jar")));
        Assert.Equal(_bBytes, await File.ReadAllBytesAsync(Path.Combine(_dir, "jars", "b.jar")));
        Assert.Contains(_faults.Requests, r => r.Url == _a.Url && r.Range == $"bytes={half}-");
        Assert.EndsWith("HTTP 503; waiting 1.0s", log.Single());

        var requests = _faults.Requests.Count;
        await manager.DownloadAllAsync([_a, _b], _dir);
        Assert.Equal(requests, _faults.Requests.Count);
    }

    [Fact]
    public async Task A_file_without_a_hash_or_with_other_bytes_than_its_hash_is_refused_and_not_kept()
    {
        var manager = new DownloadManager(new HttpClient(_faults), new DownloadOptions { MaxAttempts = 2, BaseDelay = TimeSpan.FromMilliseconds(1) });
        var wrong = _a with { Sha1 = new string('0', 40) };

        await Assert.ThrowsAsync<IntegrityException>(() => manager.DownloadAllAsync([_b, _a with { Sha1 = null }], _dir));
        Assert.Empty(_faults.Requests);
        using (var session = DownloadSession.Begin("test"))
        {
            await Assert.ThrowsAsync<IntegrityException>(() => manager.DownloadAllAsync([wrong], _dir));
            var host = Assert.Single(session.Hosts);
            Assert.Equal((2, 1, 1), (host.Requests, host.Retries, host.Failures));
        }
        Assert.Equal(2, _faults.Requests.Count);
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "jars")));
    }

    [Fact]
    public async Task The_queue_runs_one_job_at_a_time_pauses_resumes_and_holds_for_a_launch()
    {
        var runs = new ConcurrentDictionary<string, int>();
        var finish = new ConcurrentDictionary<string, TaskCompletionSource>();
        var queue = new DownloadQueue(async (job, progress, ct) =>
        {
            runs.AddOrUpdate(job.Id, 1, (_, n) => n + 1);
            progress.Report(new PlayProgress("Downloading", 0.5));
            await finish.GetOrAdd(job.Id, _ => new()).Task.WaitAsync(ct);
        });
        var a = queue.Enqueue("a", "World A");
        var b = queue.Enqueue("b", "World B");
        await Until(() => a.State == QueueState.Running && a.Fraction == 0.5);
        Assert.Equal(QueueState.Queued, b.State);

        queue.Pause("a");
        await Until(() => b.State == QueueState.Running && b.Fraction == 0.5);
        Assert.Equal(QueueState.Paused, a.State);

        queue.Hold();
        queue.Resume("a");
        Assert.Equal((QueueState.Queued, QueueState.Paused, true), (a.State, b.State, queue.IsHeld));

        queue.Release();
        await Until(() => a.State == QueueState.Running);
        finish.GetOrAdd("a", _ => new()).SetResult();
        await Until(() => a.State == QueueState.Done && b.State == QueueState.Running);
        finish.GetOrAdd("b", _ => new()).SetResult();
        await Until(() => b.State == QueueState.Done);
        Assert.Equal((2, 2), (runs["a"], runs["b"]));
    }

    [Fact]
    public async Task A_paused_run_that_ends_after_its_job_resumed_leaves_the_new_run_alone()
    {
        // The work ignores its token, so the paused run still ends after the resumed one began.
        var gates = new ConcurrentQueue<TaskCompletionSource>();
        var queue = new DownloadQueue((job, progress, ct) =>
        {
            var gate = new TaskCompletionSource();
            gates.Enqueue(gate);
            progress.Report(new PlayProgress("Downloading", gates.Count / 10.0));
            return gate.Task;
        });
        var a = queue.Enqueue("a", "World A");
        await Until(() => a.Fraction == 0.1);
        queue.Pause("a");
        queue.Resume("a");
        await Until(() => a.State == QueueState.Running && a.Fraction == 0.2);
        var b = queue.Enqueue("b", "World B");

        var staleEnded = new TaskCompletionSource();
        var stale = gates.ToArray()[0];
        queue.Changed += () => { if (stale.Task.IsCompleted) staleEnded.TrySetResult(); };
        stale.SetResult();
        await staleEnded.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((QueueState.Running, QueueState.Queued), (a.State, b.State));
    }

    static async Task Until(Func<bool> condition)
    {
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < 500, "timed out");
            await Task.Delay(10);
        }
    }

    /// <summary>Records each request and answers one 503 with Retry-After: 1 for <see cref="Busy"/>.</summary>
    sealed class Faults(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        public readonly ConcurrentQueue<(string Url, string? Range)> Requests = new();
        public string? Busy;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!.AbsoluteUri;
            Requests.Enqueue((url, request.Headers.Range?.ToString()));
            if (Interlocked.CompareExchange(ref Busy, null, url) == url)
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                {
                    Headers = { RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(1)) },
                });
            return base.SendAsync(request, ct);
        }
    }
}
