/*
 * Serves one scripted HTTP exchange per TCP connection on a loopback port the OS picks. The
 * constructor starts the listener and a background accept loop, and each client is served on its
 * own task. A client's task optionally wraps the stream in TLS, parses one request, records it in
 * Requests under a lock, asks the handler for a reply and writes it with Connection: close. A
 * CONNECT request gets a 200, then TLS is negotiated on the same stream before the real request is
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace AlvoNex.Tests
{
    /// <summary>
    /// A portal of the test's own on a loopback port: plain HTTP, HTTPS with the test's certificate
    /// (accepted in this test process only), and CONNECT, so a proxy setting can route the fixed
    /// portal host here.
    /// </summary>
    sealed class TestPortal : IDisposable
    {
        public sealed class Request { public string Method, Path, Body; public Dictionary<string, string> Headers; }
        public sealed class Reply { public int Status = 200; public string Body = "{}"; }

        static readonly X509Certificate2 Certificate = new X509Certificate2(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx"), "test");
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly bool secure;
        readonly Func<Request, Reply> handle;
        public readonly List<Request> Requests = new List<Request>();

        static TestPortal()
        {
            // The callback is process-wide, so it applies to every ServicePointManager-based
            // request in the test run. It passes a certificate with no policy errors, or any
            // certificate whose hash matches the one loaded from localhost.pfx.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || certificate != null && certificate.GetCertHashString() == Certificate.GetCertHashString();
        }

        public TestPortal(bool secure, Func<Request, Reply> handle)
        {
            this.secure = secure; this.handle = handle;
            listener.Start();
            Task.Run(Accept);
        }

        /// <summary>
        /// The listener was bound to port 0, so the real port exists only after Start, which the
        /// constructor calls.
        /// </summary>
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        public string Url { get { return (secure ? "https" : "http") + "://localhost:" + Port; } }

        async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                // Accept throws once Dispose stops the listener, and returning here ends the loop.
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            try
            {
                Stream stream = client.GetStream();
                if (secure) stream = Tls(stream);
                Request request = Read(stream);
                if (request.Method == "CONNECT")
                {
                    Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                    // After the tunnel reply the client begins a TLS handshake on the raw stream,
                    // so the inner request can only be read through the new TLS layer.
                    stream = Tls(stream);
                    request = Read(stream);
                }
                lock (Requests) Requests.Add(request);
                Reply reply = handle(request);
                byte[] body = Encoding.UTF8.GetBytes(reply.Body ?? "");
                // The reason phrase is a fixed placeholder; only the numeric status carries
                // meaning.
                Write(stream, "HTTP/1.1 " + reply.Status + " X\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " +
                    body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(body, 0, body.Length);
                stream.Flush();
            }
            catch (IOException) { }
        }

        static Stream Tls(Stream stream)
        {
            var ssl = new SslStream(stream);
            // Server-only authentication: no client certificate, TLS 1.2 only, no revocation
            // check.
            ssl.AuthenticateAsServer(Certificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
            return ssl;
        }

        static Request Read(Stream stream)
        {
            var head = new StringBuilder();
            // Reading byte by byte stops exactly at the blank line, so no body bytes are consumed
            // while parsing the header.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("closed");
                // Each byte becomes one char, so header text is handled as single-byte characters.
                head.Append((char)b);
            }
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] first = lines[0].Split(' ');
            var request = new Request { Method = first[0], Path = first[1], Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Header names match case-insensitively, and a repeated header keeps its last
                // value.
                request.Headers[lines[i].Substring(0, colon)] = lines[i].Substring(colon + 1).Trim();
            }
            string length;
            // With no Content-Length the body is empty. With "Content-Length: 5" exactly 5 bytes
            // are read, looping because Read may return fewer.
            var body = new byte[request.Headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
            for (int n = 0; n < body.Length;)
            {
                int r = stream.Read(body, n, body.Length - n);
                if (r <= 0) throw new IOException("closed");
                n += r;
            }
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Stopping the listener ends Accept, but connections already being served run to
        /// completion.
        /// </summary>
        public void Dispose() { listener.Stop(); }
    }
}
