namespace Renrilin
{
    /// <summary>
    /// What DeviceVerificationHandler needs of a receiver's connection: a POST of a body to a
    /// path, and the PIN that the user types.
    /// </summary>
    interface IDeviceVerificationHelper
    {
        PostResponse Post(string path, byte[] content, int contentLength, string contentType);
        string UserInput();
    }

    class PostResponse
    {
        public int StatusCode;
        public byte[] Content;
    }
}
