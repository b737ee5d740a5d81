using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Renrilin.HTTPRemoteControl;

namespace Renrilin.Utilities
{
    /// <summary>
    /// One HTTP request read off a stream for the remote-control server. Method, RequestURI and
    /// header names are upper-case; header values and the content keep their case.
    /// </summary>
    class WebRequest
    {
        public string Method, RequestURI, Protocol;
        public double ProtocolVersion;
        public NameValueCollection Headers = new NameValueCollection();
        public byte[] Content = new byte[0];
        public string ContentInStr { get { return Encoding.UTF8.GetString(Content); } }

        /// <summary>
        /// Reads exactly one request (request line, headers up to the blank line, then
        /// Content-Length bytes) so that the next request stays on the stream. Returns null when
        /// the stream closes first or the request cannot be parsed.
        /// </summary>
        public static WebRequest ReadRequestFromStream(Stream stream)
        {
            try
            {
                // The head is read a byte at a time: a buffered read would take the next request too.
                MemoryStream head = new MemoryStream();
                // newLines counts LFs with only CRs between them. Two in a row mean the blank
                // line, so "\r\n\r\n" and "\n\n" both end the head.
                int b, newLines = 0;
                while (newLines < 2)
                {
                    if ((b = stream.ReadByte()) == -1)
                    {
                        return null;
                    }
                    head.WriteByte((byte)b);
                    if (b == '\n')
                    {
                        newLines++;
                    }
                    else if (b != '\r')
                    {
                        newLines = 0;
                    }
                }
                HTTPRequest parsed = HTTPRequest.CreateHTTPRequestObject(Encoding.UTF8.GetString(head.ToArray()), false);
                if (parsed == null)
                {
                    return null;
                }
                WebRequest request = new WebRequest();
                request.Method = parsed.Method;
                request.RequestURI = parsed.Resource;
                request.Headers = parsed.Headers;
                // "HTTP/1.1" gives Protocol "HTTP" and version 1.1. Anything without exactly one
                // slash gives null.
                string[] protocol = parsed.ProtocolVersion.Split('/');
                request.Protocol = protocol[0];
                // The invariant culture makes "1.1" parse the same under any locale.
                if (protocol.Length != 2 || !Double.TryParse(protocol[1], NumberStyles.Float, CultureInfo.InvariantCulture, out request.ProtocolVersion))
                {
                    return null;
                }
                // Without Content-Length the content stays empty and nothing more is read.
                if (request.Headers["CONTENT-LENGTH"] != null)
                {
                    int length;
                    // A Content-Length that is negative, or that is not a number fitting an int,
                    // rejects the request.
                    if (!Int32.TryParse(request.Headers["CONTENT-LENGTH"], out length) || length < 0)
                    {
                        return null;
                    }
                    request.Content = new byte[length];
                    // A read can return fewer bytes than asked. A close before all the bytes
                    // arrive gives null.
                    for (int read = 0, n; read < length; read += n)
                    {
                        if ((n = stream.Read(request.Content, read, length - read)) <= 0)
                        {
                            return null;
                        }
                    }
                }
                return request;
            }
            catch (Exception ex)
            {
                // Any failure, a read timeout included, is logged and gives null.
                Trace.WriteLine("WebRequest: Unable to read the request: " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Each value is the status code written on the wire.
    /// </summary>
    enum HTTPResponseStatusCodes { OK = 200, NO_CONTENT = 204, BAD_REQUEST = 400, UNAUTHORIZED = 401, RESOURCE_NOT_FOUND = 404, INTERNAL_SERVER_ERROR = 500 }

    /// <summary>
    /// A response of the remote-control and DACP servers; GetBytes gives it whole, ready for the stream.
    /// </summary>
    class WebResponse
    {
        public HTTPResponseStatusCodes StatusCode;
        public string Protocol = "HTTP";
        public double ProtocolVersion = 1.1;
        public NameValueCollection Headers = new NameValueCollection();
        public byte[] Content = new byte[0];

        public WebResponse(HTTPResponseStatusCodes code)
        {
            StatusCode = code;
        }

        /// <summary>
        /// The body is sent as UTF-8 bytes under the given Content-Type.
        /// </summary>
        private static WebResponse create(HTTPResponseStatusCodes code, string contentType, string body)
        {
            WebResponse response = new WebResponse(code);
            response.Headers["Content-Type"] = contentType;
            response.Content = Encoding.UTF8.GetBytes(body);
            return response;
        }

        public byte[] GetBytes()
        {
            // INTERNAL_SERVER_ERROR, and any value not listed here, gets "Internal Server Error".
            string reason = StatusCode switch
            {
                HTTPResponseStatusCodes.OK => "OK",
                HTTPResponseStatusCodes.NO_CONTENT => "No Content",
                HTTPResponseStatusCodes.BAD_REQUEST => "Bad Request",
                HTTPResponseStatusCodes.UNAUTHORIZED => "Unauthorized",
                HTTPResponseStatusCodes.RESOURCE_NOT_FOUND => "Not Found",
                _ => "Internal Server Error"
            };
            StringBuilder head = new StringBuilder();
            // The "0.0" format with the invariant culture gives "1.1" for 1.1 and "1.0" for 1,
            // never a comma.
            head.Append(Protocol + "/" + ProtocolVersion.ToString("0.0", CultureInfo.InvariantCulture) + " " + (int)StatusCode + " " + reason + "\r\n");
            foreach (string name in Headers)
            {
                head.Append(name + ": " + Headers[name] + "\r\n");
            }
            // Content-Length is always added from Content, and is 0 for an empty body.
            head.Append("Content-Length: " + Content.Length + "\r\n\r\n");
            byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
            byte[] bytes = new byte[headBytes.Length + Content.Length];
            headBytes.CopyTo(bytes, 0);
            Content.CopyTo(bytes, headBytes.Length);
            return bytes;
        }

        public static WebResponse CreateOKResponse()
        {
            return new WebResponse(HTTPResponseStatusCodes.OK);
        }

        public static WebResponse CreateOKResponse(string contentType, string body)
        {
            return create(HTTPResponseStatusCodes.OK, contentType, body);
        }

        public static WebResponse CreateBadRequestResponse(string message)
        {
            return create(HTTPResponseStatusCodes.BAD_REQUEST, "text/plain; charset=utf-8", message);
        }

        public static WebResponse CreateInternalServerErrorResponse()
        {
            return new WebResponse(HTTPResponseStatusCodes.INTERNAL_SERVER_ERROR);
        }

        public static WebResponse CreateInternalServerErrorResponse(string message)
        {
            return create(HTTPResponseStatusCodes.INTERNAL_SERVER_ERROR, "text/plain; charset=utf-8", message);
        }

        public static WebResponse CreateAuthErrorResponse()
        {
            WebResponse response = new WebResponse(HTTPResponseStatusCodes.UNAUTHORIZED);
            // A Basic challenge makes the client ask for a user name and a password.
            response.Headers["WWW-Authenticate"] = "Basic realm=\"RenriLin\"";
            return response;
        }
    }
}
