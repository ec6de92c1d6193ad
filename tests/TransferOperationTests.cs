/*
 * Drives WebRequestFileTransferManager's operations through the IProgress reports they send,
 * against the LocalServers FTP server and local files. Reports keeps the last operation it saw and
 * completes Ended with the first state past Transferring. The tests await that state with a 30
 * second limit. They cover a full download over file and ftp, the refusal of http, cancelling a
 * running copy, and Dispose cancelling an operation that never started.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Torritix.Asimov.Transfer.Tests
{
    public class TransferOperationTests : IClassFixture<LocalServers>, IDisposable
    {
        private readonly LocalServers _servers;
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly WebRequestFileTransferManager _manager = new WebRequestFileTransferManager("test");

        public TransferOperationTests(LocalServers servers) => _servers = servers;

        public void Dispose() => Directory.Delete(_folder, true);

        [Theory]
        [InlineData("file")]
        [InlineData("ftp")]
        public async Task OperationDownloadsAndReportsItsFinalState(string scheme)
        {
            var data = new byte[300000];
            new Random(2).NextBytes(data);
            File.WriteAllBytes(Path.Combine(_servers.FtpFolder, "op.bin"), data);
            // Both schemes read the same file: ftp goes through the server, and file reads
            // straight from the served folder.
            var remote = scheme == "ftp"
                ? new Uri($"ftp://127.0.0.1:{_servers.FtpPort}/op.bin")
                : new Uri(Path.Combine(_servers.FtpFolder, "op.bin"));
            var local = Path.Combine(_folder, "op.bin");
            var progress = new Reports();

            var operation = await _manager.CreateOperationAsync(remote, local, progress);
            operation.Start();

            Assert.Equal(TransferOperationStatus.Transferred, await progress.Ended.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            // Assert.Same checks that the reports pass the operation instance itself.
            Assert.Same(operation, progress.Operation);
            Assert.Equal(data, File.ReadAllBytes(local));
            Assert.Equal(data.Length, operation.TotalBytesToTransfer);
        }

        [Fact]
        public async Task HttpIsNotServed()
        {
            // An http URI is expected to make CreateOperationAsync throw NotImplementedException,
            // even with null progress.
            await Assert.ThrowsAsync<NotImplementedException>(() =>
                _manager.CreateOperationAsync(new Uri("http://127.0.0.1/x.bin"), Path.Combine(_folder, "x.bin"), null));
        }

        [Fact]
        public async Task CancelStopsTheCopyAndDisposeCancelsAll()
        {
            var source = Path.Combine(_folder, "source.bin");
            // Five million bytes span many 80 KB reads, so cancelling at the first reported bytes
            // leaves the copy short.
            File.WriteAllBytes(source, new byte[5000000]);
            var local = Path.Combine(_folder, "cancelled.bin");
            var progress = new Reports { CancelOnBytes = true };
            var cancelled = await _manager.CreateOperationAsync(new Uri(source), local, progress);
            // This operation is created but never started, so only Dispose can move it to
            // Cancelled.
            var waiting = await _manager.CreateOperationAsync(new Uri(source), Path.Combine(_folder, "waiting.bin"), null);

            // The list is expected to hold both operations in creation order.
            Assert.Equal(new ITransferOperation[] { cancelled, waiting }, await _manager.GetOperationListAsync());

            cancelled.Start();
            Assert.Equal(TransferOperationStatus.Cancelled, await progress.Ended.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            // A file shorter than 5000000 bytes shows the copy stopped early.
            Assert.True(new FileInfo(local).Length < 5000000);

            _manager.Dispose();
            Assert.Equal(TransferOperationStatus.Cancelled, waiting.TransferStatus);
        }

        /// <summary>
        /// Takes the reports as they come, and can cancel the operation once bytes arrive
        /// </summary>
        private sealed class Reports : IProgress<IFileTransferOperation>
        {
            public bool CancelOnBytes { get; set; }
            public IFileTransferOperation Operation { get; private set; }
            public TaskCompletionSource<TransferOperationStatus> Ended { get; } = new TaskCompletionSource<TransferOperationStatus>();

            public void Report(IFileTransferOperation value)
            {
                Operation = value;
                // Cancels only once bytes have arrived and the state is still Transferring, so a
                // report already showing Cancelled does not call Cancel again.
                if (CancelOnBytes && value.BytesTransferred > 0 && value.TransferStatus == TransferOperationStatus.Transferring)
                {
                    value.Cancel();
                }
                if (value.TransferStatus > TransferOperationStatus.Transferring)
                {
                    // TrySetResult keeps the first final state, so later reports cannot change it.
                    Ended.TrySetResult(value.TransferStatus);
                }
            }
        }
    }
}
