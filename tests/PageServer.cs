/*
 * Runs a minimal HTTP server on the loopback address that answers every request with the same
 * UTF-8 HTML body, so tests can hand the editor and SetlistWeb a real web address. The constructor
 * encodes the body, picks a free port, starts the listener and leaves a background loop answering
 * requests. Dispose closes the listener, which ends that loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SetlistEditor.Tests
{
    /// <summary>
    /// Serves one HTML page on 127.0.0.1 for the length of a test, in place of the songbook page.
    /// </summary>
    internal sealed class PageServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly byte[] _body;

        public PageServer(string html)
        {
            _body = Encoding.UTF8.GetBytes(html);
            // Address points at setlist.html, but the prefix covers the whole port, so any path
            // gets the same page.
            int port = FreePort();
            Address = String.Format("http://127.0.0.1:{0}/setlist.html", port);
            _listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
            _listener.Start();
            // Started on the thread pool and not awaited; requests are answered one at a time.
            Task.Run(() => Serve());
        }

        public string Address { get; private set; }

        /// <summary>
        /// A port that nothing listens on once this returns.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 lets the system choose an unused loopback port, which is read back and then
            // released.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener the pending wait fails, and any exception
                    // here ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                context.Response.ContentType = "text/html; charset=utf-8";
                // The length is the UTF-8 byte count, which differs from the character count
                // whenever the page has non-ASCII text.
                context.Response.ContentLength64 = _body.Length;
                context.Response.OutputStream.Write(_body, 0, _body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
