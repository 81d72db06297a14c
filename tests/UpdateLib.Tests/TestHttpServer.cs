/*
 * Runs a minimal HTTP/1.1 server on a loopback port that the system assigns. One background thread
 * accepts connections one at a time and reads the request line and headers. It records the target,
 * then answers from Files by path, honouring only an open-ended byte range. Dispose stops the
 * listener, which makes the blocked accept throw and ends the serving loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UpdateLib.Tests
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 that serves the files it is given (with byte ranges) and
    /// records the requests; it also answers requests sent to it as a proxy.
    /// </summary>
    internal sealed class TestHttpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port; Url reads the real one from the started
        /// listener.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Thread thread;

        public TestHttpServer()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Keyed by URL path such as "/file.bin". It is a plain Dictionary read from the serving
        /// thread, so fill it before clients send requests.
        /// </summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        /// <summary>
        /// The request targets as they arrived (absolute when sent through a proxy).
        /// </summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public string Url => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        Answer(stream);
                    }
                }
            }
            catch (SocketException)
            {
                // stopped
            }
            catch (ObjectDisposedException)
            {
                // stopped
            }
        }

        private void Answer(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            // The target is the second token of the request line.
            string target = reader.ReadLine().Split(' ')[1];
            int offset = 0;
            // Headers end at the blank line; IsNullOrEmpty also stops at end of stream, when
            // ReadLine returns null.
            for (string header = reader.ReadLine(); !string.IsNullOrEmpty(header); header = reader.ReadLine())
            {
                if (header.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the start of "bytes=N-"; for example, "Range: bytes=100-" gives offset
                    // 100, and the reply skips the first 100 bytes.
                    offset = int.Parse(header.Substring(13).TrimEnd('-'));
                }
            }
            Requests.Enqueue(target);
            // A request sent through a proxy carries an absolute URI, reduced here to its path for
            // the lookup.
            string path = target.StartsWith("http://") ? new Uri(target).AbsolutePath : target;
            byte[] body;
            string status = "404 Not Found";
            if (Files.TryGetValue(path, out body))
            {
                status = offset > 0 ? "206 Partial Content" : "200 OK";
                body = body.Skip(offset).ToArray();
            }
            else
            {
                body = new byte[0];
            }
            // Content-Length and "Connection: close" tell the client where the body ends; the
            // socket closes when Answer returns.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nLast-Modified: Mon, 01 Jan 2024 00:00:00 GMT\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            listener.Stop();
            // The wait is bounded, so Dispose returns even if the thread does not stop.
            thread.Join(5000);
        }
    }
}
