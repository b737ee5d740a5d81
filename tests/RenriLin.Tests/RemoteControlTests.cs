/*
 * Tests for the HTTP remote-control layer. They parse requests from a raw stream, check that the
 * router's Basic-auth check matches credentials exactly, turn malformed input into null, and check
 * the bytes of serialized responses. Requests are read one after another from a single
 * MemoryStream, so each call starts where the previous request's body ended.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Renrilin.HTTPRemoteControl;
using Renrilin.Utilities;
using Xunit;

namespace RenriLin.Tests
{
    public class RemoteControlTests
    {
        /// <summary>
        /// The text is UTF-8 encoded, so Content-Length values in the tests count bytes, not
        /// characters.
        /// </summary>
        static MemoryStream streamOf(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void RequestsAreReadOneAtATimeOffAKeepAliveStream()
        {
            string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes("MYRENRILIN:Secret7"));
            string body = "{\"Volume\":\"40\",\"Password\":\"MixedCase\"}";
            // Three pipelined requests on one stream. The body is ASCII, so body.Length equals its
            // byte count and the PUT's Content-Length ends exactly where the next request line
            // starts.
            MemoryStream stream = streamOf("GET /v2/devices HTTP/1.1\r\nUser-Agent: Remote\r\n\r\n"
                + "PUT /devices/Abc%40Den HTTP/1.1\r\nContent-Length: " + body.Length + "\r\n\r\n" + body
                + "GET /master HTTP/1.0\r\nAuthorization: Basic " + auth + "\r\nConnection: close\r\n\r\n");

            WebRequest get = WebRequest.ReadRequestFromStream(stream);
            // The URI comes back upper-cased and header names are looked up in upper case. A GET
            // with no body gives empty Content.
            Assert.Equal(new object[] { "GET", "/V2/DEVICES", "HTTP", 1.1, "Remote", 0 },
                new object[] { get.Method, get.RequestURI, get.Protocol, get.ProtocolVersion, get.Headers["USER-AGENT"], get.Content.Length });

            WebRequest put = WebRequest.ReadRequestFromStream(stream);
            Assert.Equal("PUT", put.Method);
            Assert.Equal(body, put.ContentInStr);
            // The URI is upper-cased, but JSON values keep their case.
            Assert.Equal("MixedCase", JSONUtils.GetCommandDictionary(put.ContentInStr)["Password"]);

            WebRequest second = WebRequest.ReadRequestFromStream(stream);
            Assert.Equal("/MASTER", second.RequestURI);
            Assert.Equal(1.0, second.ProtocolVersion);
            Assert.Equal("Basic " + auth, second.Headers["AUTHORIZATION"]);
            // Once all three requests are consumed, the empty stream yields null rather than an
            // empty request.
            Assert.Null(WebRequest.ReadRequestFromStream(stream));

            // The router's own check takes the credentials case for case.
            Renrilin.Properties.Settings.Default.RemotePassword = "Secret7";
            // Builds an HTTPRemote without running its constructor, so only the private credential
            // check is exercised, against the password set just above.
            object remote = FormatterServices.GetUninitializedObject(typeof(HTTPRemote));
            MethodInfo check = typeof(HTTPRemote).GetMethod("isAuthenticationInfoValid", BindingFlags.NonPublic | BindingFlags.Instance);
            // Passes only the base64 token after "Basic ".
            Assert.True((bool)check.Invoke(remote, new object[] { second.Headers["AUTHORIZATION"].Split(' ')[1] }));
            // Upper-casing the token changes the encoded credentials, and the check rejects them.
            Assert.False((bool)check.Invoke(remote, new object[] { auth.ToUpper() }));
        }

        [Fact]
        public void BrokenRequestsAndBodiesGiveNull()
        {
            Assert.Null(WebRequest.ReadRequestFromStream(streamOf("")));
            Assert.Null(HTTPRequest.CreateHTTPRequestObject(""));
            // A request line without a protocol part gives null.
            Assert.Null(WebRequest.ReadRequestFromStream(streamOf("GET /devices\r\n\r\n")));
            // Content-Length 20 but only 9 body bytes: the short body gives null.
            Assert.Null(WebRequest.ReadRequestFromStream(streamOf("PUT /master HTTP/1.1\r\nContent-Length: 20\r\n\r\n{\"a\":\"b\"}")));
            Assert.Null(JSONUtils.GetCommandDictionary("volume=40"));
        }

        [Fact]
        public void ResponsesCarryStatusLineHeadersAndLength()
        {
            WebResponse ok = WebResponse.CreateOKResponse("text/plain", "é 100");
            ok.ProtocolVersion = 1.0;
            // "é 100" is 5 characters but 6 UTF-8 bytes, so Content-Length counts bytes. The
            // status line uses the version set on the response.
            Assert.Equal("HTTP/1.0 200 OK\r\nContent-Type: text/plain\r\nContent-Length: 6\r\n\r\né 100", Encoding.UTF8.GetString(ok.GetBytes()));

            // Without a version set, responses say HTTP/1.1.
            Assert.Equal("HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"RenriLin\"\r\nContent-Length: 0\r\n\r\n",
                Encoding.UTF8.GetString(WebResponse.CreateAuthErrorResponse().GetBytes()));
            Assert.StartsWith("HTTP/1.1 404 ", Encoding.UTF8.GetString(new WebResponse(HTTPResponseStatusCodes.RESOURCE_NOT_FOUND).GetBytes()));
        }
    }
}
