/*
 * Runs a Python FTP server (pyftpdlib) as a child process for the tests. It listens on a loopback
 * port picked by FreePort and serves a fresh temp root that has TDF and PMX subfolders. The
 * constructor blocks until a TCP connect to that port succeeds. Dispose kills the process and
 * deletes the root. Tests also call FreePort on its own to get a port with no listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ClientFTP.Tests
{
    // Debian's pyftpdlib on 127.0.0.1 at a free port, serving a temp root with the program's login.
    public sealed class FtpServerFixture : IDisposable
    {
        /// <summary>
        /// The property initializer runs before the constructor body, so the root directory already
        /// exists when the subfolders are created and the path is passed to the server.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("ftproot").FullName;
        public string Uri { get; }
        private readonly Process m_server;

        public FtpServerFixture()
        {
            int port = FreePort();
            Uri = "ftp://127.0.0.1:" + port;
            Directory.CreateDirectory(Path.Combine(Root, "TDF"));
            Directory.CreateDirectory(Path.Combine(Root, "PMX"));
            m_server = Process.Start(new ProcessStartInfo("/usr/bin/python3")
            {
                ArgumentList = { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", port.ToString(), "-d", Root,
                                 "-u", "TDFPMX", "-P", "<ftp-password>", "-w" },
                RedirectStandardError = true,
            });
            // Standard error is redirected and read asynchronously with an empty handler, so the
            // output is drained and discarded and a full pipe buffer cannot stall the server.
            m_server.ErrorDataReceived += (s, e) => { };
            m_server.BeginErrorReadLine();
            // The loop retries every 100 ms. The exception filter lets the SocketException escape
            // once i reaches 100 (about ten seconds) or the server process has exited, so
            // construction fails instead of hanging. The first successful connect returns.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (i < 100 && !m_server.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the OS assign an unused port. The listener is stopped before
            // returning, so the number can be handed to the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The process is killed and awaited first, so the server no longer serves the root
            // when it is deleted.
            m_server.Kill();
            m_server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
