using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Renrilin
{
    /// <summary>
    /// A receiver's answer to one RTSP request, with its headers (names matched without regard to case).
    /// </summary>
    class RTSPResponse : PostResponse
    {
        public string Reason;
        /// <summary>
        /// Header names match in any case, so a lookup of "Content-Length" finds "content-length".
        /// </summary>
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One RTSP connection to a receiver. Requests are sent one at a time from any thread; after a
    /// 401 the request is repeated once with Digest authentication from Password.
    /// </summary>
    class RTSPClient : IDisposable
    {
        TcpClient tcp;
        NetworkStream stream;
        /// <summary>
        /// Raised by one for every request sent, retries included, so the first request carries
        /// CSeq 1.
        /// </summary>
        int cseq;
        string realm, nonce;
        /// <summary>
        /// One lock covers requests and IsClosed, so a response is always read by the request that
        /// sent it.
        /// </summary>
        object requestLock = new object();

        public string Password;
        /// <summary>
        /// True once the receiver has answered 401 on this connection.
        /// </summary>
        public bool PasswordAsked { get; private set; }
        /// <summary>
        /// Header lines ending in CRLF that every request carries (client and remote IDs, Session).
        /// </summary>
        public string CommonHeaders = "";

        public RTSPClient(IPAddress address, int port)
        {
            tcp = new TcpClient(address.AddressFamily);
            tcp.Connect(address, port);
            // These timeouts bound every later read and write. They are set after Connect, so they
            // do not bound the connect itself.
            tcp.ReceiveTimeout = 10000;
            tcp.SendTimeout = 10000;
            stream = tcp.GetStream();
        }

        public IPAddress LocalAddress
        {
            get { return ((IPEndPoint)tcp.Client.LocalEndPoint).Address; }
        }

        /// <summary>
        /// True once the receiver has closed its end.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                lock (requestLock)
                {
                    // Readable with zero bytes available means the receiver closed its end. An
                    // exception, such as from a closed socket, also counts as closed.
                    try { return tcp.Client.Poll(0, SelectMode.SelectRead) && tcp.Client.Available == 0; }
                    catch (Exception) { return true; }
                }
            }
        }

        public RTSPResponse Request(string method, string uri, string headers = "", byte[] body = null, string contentType = null)
        {
            lock (requestLock)
            {
                RTSPResponse response = send(method, uri, headers, body, contentType);
                // Once set, this stays true for the life of the connection.
                PasswordAsked |= response.StatusCode == 401;
                // The request is retried only once. A second 401 is returned as is, and without a
                // Password the first 401 is returned.
                if (response.StatusCode == 401 && Password != null && response.Headers.ContainsKey("WWW-Authenticate"))
                {
                    string challenge = response.Headers["WWW-Authenticate"];
                    // Realm and nonce are kept, so every later request carries Authorization from
                    // the start.
                    realm = attribute(challenge, "realm");
                    nonce = attribute(challenge, "nonce");
                    response = send(method, uri, headers, body, contentType);
                }
                return response;
            }
        }

        RTSPResponse send(string method, string uri, string headers, byte[] body, string contentType)
        {
            var request = new StringBuilder();
            // CommonHeaders and headers must each end in CRLF, or the head runs into the next
            // line.
            request.Append(method + " " + uri + " RTSP/1.0\r\nCSeq: " + (++cseq) + "\r\nUser-Agent: RenriLin/1.0\r\n" + CommonHeaders + headers);
            if (nonce != null)
            {
                // Digest answer without qop: md5 of (md5 of "iTunes:realm:password") + ":nonce:" +
                // (md5 of "method:uri"), each in lower-case hex.
                string answer = md5(md5("iTunes:" + realm + ":" + Password) + ":" + nonce + ":" + md5(method + ":" + uri));
                request.Append("Authorization: Digest username=\"iTunes\", realm=\"" + realm + "\", nonce=\"" + nonce + "\", uri=\"" + uri + "\", response=\"" + answer + "\"\r\n");
            }
            if (body != null)
                request.Append("Content-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\n");
            request.Append("\r\n");
            // Characters outside ASCII turn into '?' in the head.
            byte[] head = Encoding.ASCII.GetBytes(request.ToString());
            stream.Write(head, 0, head.Length);
            if (body != null)
                stream.Write(body, 0, body.Length);

            var response = new RTSPResponse();
            // The line is split into three parts so the reason keeps its spaces: "RTSP/1.0 453 Not
            // Enough Bandwidth" gives 453 and "Not Enough Bandwidth". A malformed status line
            // throws.
            string[] status = readLine().Split(new[] { ' ' }, 3);
            response.StatusCode = int.Parse(status[1]);
            response.Reason = status.Length > 2 ? status[2] : "";
            // Headers run to the blank line. A line with no colon, or one that starts with a
            // colon, is skipped, and a repeated name keeps its last value.
            for (string line = readLine(); line.Length > 0; line = readLine())
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    response.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string length;
            // Without Content-Length the body is taken as empty and nothing more is read.
            response.Content = new byte[response.Headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
            for (int read = 0; read < response.Content.Length; )
            {
                // A read can return fewer bytes than asked, so the loop runs until the body is
                // complete.
                int n = stream.Read(response.Content, read, response.Content.Length - read);
                if (n <= 0)
                    throw new IOException("The receiver closed the connection");
                read += n;
            }
            return response;
        }

        string readLine()
        {
            var line = new StringBuilder();
            // Reads byte by byte so no body bytes are taken from the stream. LF ends the line, CR
            // is dropped anywhere, and each byte becomes one char.
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                    throw new IOException("The receiver closed the connection");
                if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }

        static string attribute(string header, string name)
        {
            // Finds name="..." in any case and returns the text between the quotes, or null when
            // the attribute is absent.
            int start = header.IndexOf(name + "=\"", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return null;
            start += name.Length + 2;
            return header.Substring(start, header.IndexOf('"', start) - start);
        }

        static string md5(string text)
        {
            // Gives 32 lower-case hex characters with no dashes.
            using (MD5 hash = MD5.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
