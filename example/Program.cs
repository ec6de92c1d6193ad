/*
 * Runs one download from the command line in one of two ways. With two arguments it calls the
 * blocking DownLoad of HttpWebRequestFileTransferManager and prints each progress report. With
 * --operation first, it creates an operation through WebRequestFileTransferManager, starts it, and
 * waits until a progress report shows a state past Transferring. The exit code is 0 on success, 1
 * on any other outcome and 2 on wrong arguments.
 */
using System;
using System.Threading.Tasks;
using Torritix.Asimov.Transfer;

namespace Torritix.Asimov.Transfer.Example
{
    /// <summary>
    /// Downloads a URL to a local path: example [--operation] URL LOCALPATH
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // --operation counts only as the first of exactly three arguments. With it anywhere
            // else, as in "a --operation b", the flag stays false and three arguments fail the
            // two-argument check, so the call ends with code 2.
            var operation = args.Length == 3 && args[0] == "--operation";
            if (args.Length != (operation ? 3 : 2))
            {
                Console.Error.WriteLine("usage: example [--operation] URL LOCALPATH");
                return 2;
            }
            // The indexes ^2 and ^1 take the last two arguments, so the same lines serve both
            // forms.
            var remote = new Uri(args[^2]);
            var local = args[^1];

            if (!operation)
            {
                var status = new HttpWebRequestFileTransferManager().DownLoad("Example", remote, local,
                    interruptFunction: p => Console.WriteLine($"{p.RemoteUri} -> {p.LocalPathName}: {p.BytesTransferred} of {p.TotalBytesToTransfer} bytes"));
                Console.WriteLine($"Status: {status}");
                return status == System.Net.WebExceptionStatus.Success ? 0 : 1;
            }

            var manager = new WebRequestFileTransferManager("Example");
            // The progress callback completes this source. TrySetResult lets later reports arrive
            // without throwing once a result is set.
            var ended = new TaskCompletionSource<TransferOperationStatus>();
            var transfer = await manager.CreateOperationAsync(remote, local, new Progress<IFileTransferOperation>(p =>
            {
                var state = p.TransferStatus;
                Console.WriteLine($"{state}: {p.BytesTransferred} of {p.TotalBytesToTransfer} bytes");
                // In the enum order, Transferred, Failed and Cancelled all come after
                // Transferring, so any of them ends the wait.
                if (state > TransferOperationStatus.Transferring) ended.TrySetResult(state);
            }));
            transfer.Start();
            var final = await ended.Task;
            Console.WriteLine($"Final state: {final}");
            return final == TransferOperationStatus.Transferred ? 0 : 1;
        }
    }
}
