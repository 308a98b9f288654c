/*
 * Checks DownloadAsync and CopyToAsync against a FolderServer and in-memory streams. DownloadAsync
 * is expected to fill the destination, report progress fractions from 0 to 1, and return an empty
 * string on success or non-empty text on failure. CopyToAsync is expected to retry a failed write
 * only when the source can seek.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LyricVideoStudio.Utilities;
using Xunit;

namespace LvsInstaller.Tests;

public class HttpClientExtensionsTests
{
    class Recorder : IProgress<float>
    {
        public readonly ConcurrentQueue<float> Values = new();
        public void Report(float value) => Values.Enqueue(value);
    }

    /// <summary>A destination whose first writes fail.</summary>
    class FlakyStream(int failures) : MemoryStream
    {
        /// <summary>
        /// failures counts down once per call, so FlakyStream(1) throws on its first WriteAsync (1
        /// &gt; 0) and succeeds from then on (0 &gt; 0 is false).
        /// </summary>
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            failures-- > 0 ? throw new IOException("write failed") : base.WriteAsync(buffer, offset, count, cancellationToken);
    }

    class ForwardOnlyStream(byte[] data) : MemoryStream(data)
    {
        public override bool CanSeek => false;
    }

    /// <summary>
    /// Byte i is i mod 256, and 10000 bytes take three 4096-byte copy buffers.
    /// </summary>
    static readonly byte[] Data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();

    [Fact]
    public async Task DownloadAsync_reports_fractions_ending_at_1_and_returns_errors_and_error_statuses_as_text()
    {
        using var server = new FolderServer();
        File.WriteAllBytes(Path.Combine(server.Folder, "package.zip"), Data);
        using var client = new HttpClient();
        var progress = new Recorder();
        var destination = new MemoryStream();

        Assert.Equal("", await client.DownloadAsync(server.BaseUrl + "package.zip", destination, progress));
        Assert.Equal(Data, destination.ToArray());
        Assert.Contains(1f, progress.Values);
        Assert.All(progress.Values, value => Assert.InRange(value, 0f, 1f));

        Assert.NotEqual("", await client.DownloadAsync(server.BaseUrl + "missing.zip", new MemoryStream()));

        // With the listener closed the third request fails at connection, and that failure must
        // also come back as text rather than as an exception.
        server.Dispose();
        Assert.NotEqual("", await client.DownloadAsync(server.BaseUrl + "package.zip", new MemoryStream()));
    }

    [Fact]
    public async Task CopyToAsync_steps_back_to_retry_a_failed_write_on_a_seekable_source_only()
    {
        var destination = new FlakyStream(failures: 1);
        await HttpClientExtensions.CopyToAsync(new MemoryStream(Data), destination, 4096);
        Assert.Equal(Data, destination.ToArray());

        // Three failed writes are more than the retry absorbs, and a forward-only source cannot
        // step back, so both copies must throw.
        await Assert.ThrowsAsync<IOException>(() => HttpClientExtensions.CopyToAsync(new MemoryStream(Data), new FlakyStream(failures: 3), 4096));
        await Assert.ThrowsAsync<IOException>(() => HttpClientExtensions.CopyToAsync(new ForwardOnlyStream(Data), new FlakyStream(failures: 1), 4096));
    }
}
