using System.Collections.Specialized;
using System.IO;

namespace Renrilin.Utilities
{
    /// <summary>(Shell: the remote-control work fills it in.)</summary>
    class WebRequest
    {
        public string Method, RequestURI, Protocol;
        public double ProtocolVersion;
        public NameValueCollection Headers = new NameValueCollection();
        public byte[] Content = new byte[0];
        public string ContentInStr { get { return ""; } }
        public static WebRequest ReadRequestFromStream(Stream stream) { return null; }
    }

    enum HTTPResponseStatusCodes { OK = 200, BAD_REQUEST = 400, UNAUTHORIZED = 401, RESOURCE_NOT_FOUND = 404, INTERNAL_SERVER_ERROR = 500 }

    class WebResponse
    {
        public WebResponse(HTTPResponseStatusCodes code) { }
        public string Protocol;
        public double ProtocolVersion;
        public byte[] GetBytes() { return new byte[0]; }
        public static WebResponse CreateOKResponse() { return null; }
        public static WebResponse CreateOKResponse(string contentType, string body) { return null; }
        public static WebResponse CreateBadRequestResponse(string message) { return null; }
        public static WebResponse CreateInternalServerErrorResponse() { return null; }
        public static WebResponse CreateInternalServerErrorResponse(string message) { return null; }
        public static WebResponse CreateAuthErrorResponse() { return null; }
    }
}
