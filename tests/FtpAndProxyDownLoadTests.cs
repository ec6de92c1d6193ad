/*
 * Checks HttpWebRequestFileTransferManager.DownLoad against the FTP server and the authenticating
 * proxy that the LocalServers fixture starts once for the class. Each test instance gets its own
 * temporary folder, which Dispose deletes with its contents. The FTP test checks the bytes and
 * that the single progress report carries the size from the server. The proxy test runs three
 * downloads from one local HTTP server, varying the proxy password and the fallback flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Microsoft.AspNetCore.DataProtection;
using Torritix.Asimov.Update;
using Xunit;

namespace Torritix.Asimov.Transfer.Tests
{
    public class FtpAndProxyDownLoadTests : IClassFixture<LocalServers>, IDisposable
    {
        private readonly LocalServers _servers;
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly HttpWebRequestFileTransferManager _manager = new HttpWebRequestFileTransferManager();

        public FtpAndProxyDownLoadTests(LocalServers servers) => _servers = servers;

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public void FtpDownLoadTakesTheSizeFromTheServer()
        {
            // A fixed seed makes the 1234567 bytes the same on every run.
            var data = new byte[1234567];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine(_servers.FtpFolder, "ftp.bin"), data);
            var local = Path.Combine(_folder, "ftp.bin");
            var reports = new List<IFileTransferOperation>();

            var status = _manager.DownLoad("test", new Uri($"ftp://127.0.0.1:{_servers.FtpPort}/ftp.bin"), local,
                interruptFunction: reports.Add);

            Assert.Equal(WebExceptionStatus.Success, status);
            Assert.Equal(data, File.ReadAllBytes(local));
            // Assert.Single fails unless exactly one report came in, and otherwise returns that
            // report for the size check.
            Assert.Equal(data.Length, Assert.Single(reports).TotalBytesToTransfer);
        }

        [Fact]
        public void ProxyTakesTheUnprotectedPasswordOrIsSkippedOnFallback()
        {
            using var server = new TestHttpServer();
            var data = server.Serve("proxied.bin", 100000);
            var remote = new Uri(server.BaseUri, "proxied.bin");
            var local = Path.Combine(_folder, "proxied.bin");
            // Uses the same application name and purpose as ProtectionUtil, so
            // ProtectionUtil.Unprotect can open what this protector produces.
            var protector = DataProtectionProvider.Create("Torritix.Asimov").CreateProtector("Torritix.Asimov.Protection");
            ProxyInfo Proxy(string password, bool fallback = false) => new ProxyInfo
            {
                Address = new Uri($"http://127.0.0.1:{_servers.ProxyPort}"),
                ProxyFallbackToDirectConnection = fallback,
                Credential = new ProxyCredential { UserName = LocalServers.ProxyUser, EncryptedCredential = protector.Protect(password) }
            };

            Assert.Equal(WebExceptionStatus.Success, _manager.DownLoad("test", remote, local, Proxy(LocalServers.ProxyPassword)));
            Assert.Equal(data, File.ReadAllBytes(local));

            // With the wrong password, the test expects ProtocolError rather than Success.
            Assert.Equal(WebExceptionStatus.ProtocolError, _manager.DownLoad("test", remote, local, Proxy("wrong")));

            // Deleting the file first means the next byte comparison can only pass if the fallback
            // download wrote the file again.
            File.Delete(local);
            // The test expects fallback to go around the proxy, so the wrong password no longer
            // matters.
            Assert.Equal(WebExceptionStatus.Success, _manager.DownLoad("test", remote, local, Proxy("wrong", fallback: true)));
            Assert.Equal(data, File.ReadAllBytes(local));
        }
    }
}
