/*
 * Exercises HttpWebRequestFileTransferManager.DownLoad against a local TestHttpServer and against
 * file URIs. The tests cover segmented and unsegmented HTTP downloads, two managers at once,
 * folder creation, cancel and retry, the mapping of failures to statuses or exceptions, and where
 * log lines go. Each test instance uses a fresh temporary folder that Dispose deletes. Progress is
 * captured by passing a list's Add as interruptFunction, so each report becomes one entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Asimov.Logger;
using Xunit;

// DownLoad keeps its stop flag in a static field, so downloads of different tests must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Asimov.Transfer.Tests
{
    public class HttpDownLoadTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly HttpWebRequestFileTransferManager _manager = new HttpWebRequestFileTransferManager();

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public void RangesDownloadInSegmentsReportingEach()
        {
            using var server = new TestHttpServer();
            // Two 3 MB segments and one of a single byte.
            var data = server.Serve("big.bin", 2 * 3145728 + 1);
            var remote = new Uri(server.BaseUri, "big.bin");
            var local = Path.Combine(_folder, "big.bin");
            var reports = new List<IFileTransferOperation>();

            var status = _manager.DownLoad("test", remote, local, interruptFunction: reports.Add);

            Assert.Equal(WebExceptionStatus.Success, status);
            Assert.Equal(data, File.ReadAllBytes(local));
            Assert.Equal(3, reports.Count);
            Assert.All(reports, r =>
            {
                Assert.Equal(remote, r.RemoteUri);
                Assert.Equal(local, r.LocalPathName);
                Assert.Equal(data.Length, r.TotalBytesToTransfer);
            });
            // Expects running totals after each segment: 3145728 after the first, 6291456 after
            // the second and 6291457 at the end.
            Assert.Equal(new long[] { 3145728, 2 * 3145728, data.Length }, reports.ConvertAll(r => r.BytesTransferred));
        }

        [Fact]
        public async Task TwoManagersDownLoadAtOnce()
        {
            using var server = new TestHttpServer();
            var first = server.Serve("first.bin", 3145728 + 1);
            var second = server.Serve("second.bin", 10);
            // The test sets HeldPath and waits on Held before the second manager starts, then sets
            // Release. This way the second download is checked while the first is still pending.
            server.HeldPath = "first.bin";
            var firstLocal = Path.Combine(_folder, "first.bin");
            var secondLocal = Path.Combine(_folder, "second.bin");

            var firstDownLoad = Task.Run(() => _manager.DownLoad("test", new Uri(server.BaseUri, "first.bin"), firstLocal));
            server.Held.Wait();
            var secondStatus = new HttpWebRequestFileTransferManager().DownLoad("test", new Uri(server.BaseUri, "second.bin"), secondLocal);
            server.Release.Set();

            Assert.Equal(WebExceptionStatus.Success, secondStatus);
            Assert.Equal(WebExceptionStatus.Success, await firstDownLoad);
            Assert.Equal(first, File.ReadAllBytes(firstLocal));
            Assert.Equal(second, File.ReadAllBytes(secondLocal));
        }

        [Fact]
        public void WithoutRangesOneSegment()
        {
            // With acceptRanges false, the test expects all 4000000 bytes in a single report
            // rather than in segments.
            using var server = new TestHttpServer(acceptRanges: false);
            var data = server.Serve("plain.bin", 4000000);
            var local = Path.Combine(_folder, "plain.bin");
            var reports = new List<IFileTransferOperation>();

            var status = _manager.DownLoad("test", new Uri(server.BaseUri, "plain.bin"), local, interruptFunction: reports.Add);

            Assert.Equal(WebExceptionStatus.Success, status);
            Assert.Equal(data, File.ReadAllBytes(local));
            Assert.Equal(data.Length, Assert.Single(reports).BytesTransferred);
        }

        [Fact]
        public void FileUriCreatesTheMissingFolder()
        {
            var source = Path.Combine(_folder, "source.bin");
            File.WriteAllBytes(source, new byte[] { 1, 2, 3, 4, 5 });
            // The "missing" subfolder does not exist yet, so a Success status here means DownLoad
            // created it.
            var local = Path.Combine(_folder, "missing", "copy.bin");

            var status = _manager.DownLoad("test", new Uri(source), local);

            Assert.Equal(WebExceptionStatus.Success, status);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(local));
        }

        [Fact]
        public void CancelStopsTheNextSegmentAndRetryClearsIt()
        {
            using var server = new TestHttpServer();
            var data = server.Serve("big.bin", 2 * 3145728);
            var remote = new Uri(server.BaseUri, "big.bin");
            var local = Path.Combine(_folder, "big.bin");

            // A token constructed as already cancelled is expected to give RequestCanceled.
            Assert.Equal(WebExceptionStatus.RequestCanceled,
                _manager.DownLoad("test", remote, local, cancellationToken: new CancellationToken(true)));

            // The callback calls the static CancelDownload. A count of one and RequestCanceled
            // show the download stopped after the first of its two 3145728-byte segments.
            var calls = 0;
            var status = _manager.DownLoad("test", remote, local, interruptFunction: _ =>
            {
                calls++;
                HttpWebRequestFileTransferManager.CancelDownload();
            });
            Assert.Equal(WebExceptionStatus.RequestCanceled, status);
            Assert.Equal(1, calls);

            // Calling Cancel and then Retry in the same callback is expected to clear the stop, so
            // the download finishes. This also shows that the stop left by the previous call does
            // not carry over.
            status = _manager.DownLoad("test", remote, local, interruptFunction: _ =>
            {
                HttpWebRequestFileTransferManager.CancelDownload();
                HttpWebRequestFileTransferManager.RetryDownload();
            });
            Assert.Equal(WebExceptionStatus.Success, status);
            Assert.Equal(data, File.ReadAllBytes(local));
        }

        [Fact]
        public void ErrorsGiveAStatusOrThrow()
        {
            using var server = new TestHttpServer();
            var local = Path.Combine(_folder, "x.bin");

            // A missing file on a live server gives ProtocolError, and a free port with nothing
            // listening gives UnknownError. A name that cannot resolve throws
            // RemoteDownloadException instead of returning a status; the reserved .invalid domain
            // guarantees it never resolves.
            Assert.Equal(WebExceptionStatus.ProtocolError,
                _manager.DownLoad("test", new Uri(server.BaseUri, "missing.bin"), local));
            Assert.Equal(WebExceptionStatus.UnknownError,
                _manager.DownLoad("test", new Uri($"http://127.0.0.1:{TestHttpServer.FreePort()}/x.bin"), local));
            Assert.Throws<RemoteDownloadException>(() =>
                _manager.DownLoad("test", new Uri("http://no-such-host.invalid/x.bin"), local));
            // A null URI and an empty local path both throw ArgumentException.
            Assert.Throws<ArgumentException>(() => _manager.DownLoad("test", null, local));
            Assert.Throws<ArgumentException>(() => _manager.DownLoad("test", new Uri(server.BaseUri, "x.bin"), ""));
        }

        [Fact]
        public void LinesGoToTheCustomLoggerElseToTrace()
        {
            var source = Path.Combine(_folder, "source.bin");
            File.WriteAllBytes(source, new byte[] { 1 });
            var local = Path.Combine(_folder, "copy.bin");
            var custom = new RecordingLog();
            // The listener captures what the default loggers write to Trace. Trace.Listeners is
            // global, so the finally block removes the listener again.
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                // With a custom logger, the start line goes only to that logger and nothing
                // reaches Trace.
                _manager.DownLoad("test", new Uri(source), local, customLogger: custom);
                Assert.Contains(custom.Lines, l => l.StartsWith("Starting Download of"));
                Assert.DoesNotContain("Starting Download", trace.ToString());

                _manager.DownLoad("test", new Uri(source), local);
                // Without a custom logger, the line appears in TraceLog's format: level, type
                // name, then message.
                Assert.Contains("INFO HttpWebRequestFileTransferManager: Starting Download of", trace.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        /// <summary>
        /// Keeps every message in arrival order whatever its level, and drops the exception.
        /// </summary>
        private sealed class RecordingLog : ILog
        {
            public List<string> Lines { get; } = new List<string>();
            public void Debug(string message) => Lines.Add(message);
            public void Info(string message) => Lines.Add(message);
            public void Error(string message) => Lines.Add(message);
            public void Error(string message, Exception exception) => Lines.Add(message);
        }
    }
}
