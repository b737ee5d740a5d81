using System;
using System.Collections.Specialized;
using System.IO;
using System.Web.Script.Serialization;
using System.Diagnostics;

namespace Renrilin.HTTPRemoteControl
{
    class HTTPRequest
    {
        public string RawRequest;
        public string Body
        {
            get;
            set;
        }
        public string Method
        {
            get;
            set;
        }
        public string Resource
        {
            get;
            set;
        }
        public NameValueCollection Headers
        {
            get;
            set;
        }
        public string ProtocolVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Parses one raw HTTP request held in a string. Returns null when the request line is
        /// missing or does not split into exactly three space-separated parts, when a header line
        /// has no colon, or when reading the body throws. The request line, header names and header values are all
        /// upper-cased (values only when upperCaseValues is true), so lookups must use upper-case
        /// keys such as "CONTENT-LENGTH".
        /// </summary>
        public static HTTPRequest CreateHTTPRequestObject(string rawRequest, bool upperCaseValues = true)
        {
            HTTPRequest httpRequest = new HTTPRequest();
            httpRequest.RawRequest = rawRequest;
            StringReader reader = new StringReader(rawRequest);
            int contentLength = 0;
            //Read HEAD
            string requestLine = (reader.ReadLine() ?? "").ToUpper(); //parse "method resource http/version" line

            string[] elements = requestLine.Split(new char[] { ' ' });

            // A double space or an extra token in the request line also gives a count other than
            // three and rejects the request.
            if (elements.Length != 3)
            {
                return null; //invalid request
            }
            else
            {
                httpRequest.Method = elements[0].ToUpper();
                httpRequest.Resource = elements[1].ToUpper();
                httpRequest.ProtocolVersion = elements[2].ToUpper();

                //Read Request Headers
                httpRequest.Headers = new NameValueCollection();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // A blank line ends the headers; what follows is read as the body.
                    if (line.Equals(""))
                    {
                        break;
                    }
                    int separator = line.IndexOf(':');

                    if (separator == -1)
                    {
                        Trace.WriteLine("HTTPUtils: Invalid Header Line");
                        return null; //invalid request;
                    }
                    string headerName = line.Substring(0, separator);
                    int pos = separator + 1;
                    // Only spaces after the colon are skipped. A tab or trailing space stays in
                    // the value.
                    for (; pos < line.Length && line[pos] == ' '; pos++) ; // strip spaces

                    string headerValue = line.Substring(pos, line.Length - pos);
                    // A repeated header overwrites the earlier value rather than adding to it.
                    httpRequest.Headers[headerName.ToUpper()] = upperCaseValues ? headerValue.ToUpper() : headerValue;
                }
                //Read Body
                if (httpRequest.Method.StartsWith("PUT") || httpRequest.Method.StartsWith("POST"))
                {
                    // Content-Length is honoured only for PUT and POST. For every other method the
                    // body is still read but never truncated.
                    if (httpRequest.Headers["CONTENT-LENGTH"] != null)
                    {
                        bool success = Int32.TryParse(httpRequest.Headers["CONTENT-LENGTH"], out contentLength);
                        if (!success)
                        {
                            // An unparsable length is treated as zero, which leaves the body
                            // untruncated.
                            contentLength = 0;
                        }
                    }
                }
                try
                {
                    // NUL characters are removed before the length check, so the limit applies to
                    // the remaining characters, not to raw bytes. For example, a 10-character body
                    // with Content-Length 4 keeps its first 4 characters.
                    httpRequest.Body = reader.ReadToEnd().Replace("\0", string.Empty);
                    if (contentLength > 0)
                    {
                        if (httpRequest.Body.Length > contentLength)
                            httpRequest.Body = httpRequest.Body.Substring(0, contentLength);
                    }
                }
                catch
                {
                    Trace.WriteLine("HTTPUtils: Unable to read the body");
                    return null;
                }
            }
            return httpRequest;
        }

        /// <summary>
        /// Converts a query string into an associative array of strings
        /// </summary>
        /// <param name="queryString"></param>
        /// <returns></returns>
        public static NameValueCollection QueryString(string queryString)
        {
            NameValueCollection collection = new NameValueCollection();

            string[] pairs = queryString.Split(new char[] { '&' });
            foreach (string input in pairs)
            {
                string[] pair = input.Split(new char[] { '=' });

                if (pair.Length > 0)
                {
                    string key = pair[0].Trim(new char[] { '?', ' ' });
                    string value = pair.Length > 1 ? pair[1].Trim() : string.Empty;
                    collection.Add(key, value);
                }
            }

            return collection;
        }
    }
}
