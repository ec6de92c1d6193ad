using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Torritix.Asimov.Transfer.Tests
{
    /// <summary>
    /// Starts vsftpd, serving a folder to anonymous users, and tinyproxy, asking for a user and
    /// password, on ports of their own on 127.0.0.1; both come from Debian's packages
    /// </summary>
    public sealed class LocalServers : IDisposable
    {
        public const string ProxyUser = "asimov";
        public const string ProxyPassword = "proxy-secret";

        private readonly Process _ftp;
        private readonly Process _proxy;

        public LocalServers()
        {
            FtpFolder = Directory.CreateTempSubdirectory().FullName;
            var config = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory("/var/run/vsftpd/empty");

            FtpPort = TestHttpServer.FreePort();
            File.WriteAllText(Path.Combine(config, "vsftpd.conf"),
                $"listen=YES\nlisten_address=127.0.0.1\nlisten_port={FtpPort}\nanonymous_enable=YES\n" +
                $"anon_root={FtpFolder}\nno_anon_password=YES\nbackground=NO\nseccomp_sandbox=NO\nrun_as_launching_user=YES\n");
            _ftp = Start("vsftpd", Path.Combine(config, "vsftpd.conf"), FtpPort);

            ProxyPort = TestHttpServer.FreePort();
            File.WriteAllText(Path.Combine(config, "tinyproxy.conf"),
                $"Port {ProxyPort}\nListen 127.0.0.1\nTimeout 60\nBasicAuth {ProxyUser} {ProxyPassword}\n");
            // -d keeps tinyproxy in the foreground for the same reason, and -c points it at the
            // config written above.
            _proxy = Start("tinyproxy", "-d -c " + Path.Combine(config, "tinyproxy.conf"), ProxyPort);
        }

        public string FtpFolder { get; }
        public int FtpPort { get; }
        public int ProxyPort { get; }

        private static Process Start(string program, string arguments, int port)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true });
            // Polls up to 100 times with a 100 ms pause, about ten seconds in all, until a TCP
            // connect succeeds. The probe connection is closed at once.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return process;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // On timeout the process is killed before the throw, so no server keeps running.
            process.Kill();
            throw new InvalidOperationException($"{program} did not listen on port {port}");
        }

        public void Dispose()
        {
            _ftp.Kill();
            _proxy.Kill();
            Directory.Delete(FtpFolder, true);
        }
    }
}
