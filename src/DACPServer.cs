/*
 * Gives each run a random 16-hex-digit ID, listens on a free TCP port in 49152–65535 and announces
 * itself over Zeroconf as a _dacp._tcp service. A background thread accepts connections, and each
 * one is handed to a pool task that reads one request. The task finds the receiver by its
 * Active-Remote header through DeviceController, changes its volume or disconnects it, and replies
 * with Connection: close. Dispose withdraws the announcement and stops the listener, which ends
 * the accept loop.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Renrilin
{
    /// <summary>
    /// The HTTP server that receivers call to remote-control their stream: a request names the
    /// receiver by its Active-Remote header and turns its volume up or down or stops it.
    /// Announced as "iTunes_Ctrl_" + DacpID.
    /// </summary>
    class DACPServer
    {
        /// <summary>
        /// Example: volume 98 plus 5 is capped at 100; 3 minus 5 is held at 0.
        /// </summary>
        const int VolumeStep = 5;

        /// <summary>
        /// 16 hex characters, new for each run; the receivers are told it on connect.
        /// </summary>
        public static string DacpID { get; private set; }

        public int Port { get; private set; }

        TcpListener server;
        Mono.Zeroconf.RegisterService zeroConfService;

        public DACPServer()
        {
            // Eight random bytes read as a ulong and formatted X16 always give 16 uppercase hex
            // digits, leading zeros kept. The static property is replaced by every new DACPServer.
            byte[] id = new byte[8];
            new Random().NextBytes(id);
            DacpID = BitConverter.ToUInt64(id, 0).ToString("X16");
            try
            {
                // Searched within the dynamic port range.
                Port = Util.GeneralUtils.AvailableTCPPort(49152, 65535);
                server = new TcpListener(IPAddress.Any, Port);
                server.Start();
                Thread serverThread = new Thread(serverThreadEntry);
                serverThread.Name = "DACPServerThread";
                // A background thread does not keep the process alive after the UI exits.
                serverThread.IsBackground = true;
                serverThread.Start();
            }
            catch (Exception e)
            {
                Trace.TraceError("DACPServer: Unable to start the server: " + e.Message);
                Util.SignalSender.SendSignal("ErrDACPServerStart_" + e.Message);
                // Without a listener there is nothing to announce, so registration is skipped.
                return;
            }
            try
            {
                zeroConfService = new Mono.Zeroconf.RegisterService();
                zeroConfService.Name = "iTunes_Ctrl_" + DacpID;
                zeroConfService.RegType = "_dacp._tcp";
                zeroConfService.ReplyDomain = "local.";
                zeroConfService.Port = (short)Port;
                zeroConfService.Register();
            }
            catch (Exception e)
            {
                Trace.TraceError("DACPServer: Unable to announce the server: " + e.Message);
                Util.SignalSender.SendSignal("ErrDACPServerZeroConf_" + e.Message);
            }
        }

        /// <summary>
        /// Each client runs on its own task so a slow one never blocks accepting. server.Stop in
        /// Dispose makes AcceptTcpClient throw, which ends the loop.
        /// </summary>
        void serverThreadEntry()
        {
            while (true)
            {
                try
                {
                    TcpClient client = server.AcceptTcpClient();
                    Task.Run(() => handleClient(client));
                }
                catch (SocketException)
                {
                    // The listener was stopped by Dispose.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Answers one request, then closes the connection.
        /// </summary>
        void handleClient(TcpClient client)
        {
            try
            {
                // The using closes the connection on both success and failure; errors are only
                // logged.
                using (client)
                {
                    NetworkStream ns = client.GetStream();
                    // A client that sends nothing fails the read after 5 s instead of holding a
                    // task.
                    ns.ReadTimeout = 5000;
                    Util.WebResponse response = new Util.WebResponse(processRequest(Util.WebRequest.ReadRequestFromStream(ns)));
                    response.Headers["Connection"] = "close";
                    byte[] reply = response.GetBytes();
                    ns.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("DACPServer: Unable to answer a request: " + e.Message);
            }
        }

        /// <summary>
        /// Returns 400 without a request or with an Active-Remote that is not a uint, 404 for an
        /// unknown receiver or path, and 204 when handled. Only the part before '?' is compared,
        /// exactly: "/CTRL-INT/1/VOLUMEUP?x=1" matches.
        /// </summary>
        Util.HTTPResponseStatusCodes processRequest(Util.WebRequest request)
        {
            uint activeRemote;
            if (request == null || !uint.TryParse(request.Headers["ACTIVE-REMOTE"], out activeRemote))
                return Util.HTTPResponseStatusCodes.BAD_REQUEST;
            AirplayDevice device = DeviceController.IsInstanceAlive() ? DeviceController.Instance.DeviceForActiveRemote(activeRemote) : null;
            if (device == null)
                return Util.HTTPResponseStatusCodes.RESOURCE_NOT_FOUND;
            Trace.WriteLine("DACPServer: " + request.RequestURI + " for " + device.Name);
            switch (request.RequestURI.Split('?')[0])
            {
                case "/CTRL-INT/1/VOLUMEUP":
                    device.Volume = Math.Min(100, device.Volume + VolumeStep);
                    return Util.HTTPResponseStatusCodes.NO_CONTENT;
                case "/CTRL-INT/1/VOLUMEDOWN":
                    device.Volume = Math.Max(0, device.Volume - VolumeStep);
                    return Util.HTTPResponseStatusCodes.NO_CONTENT;
                case "/CTRL-INT/1/STOP":
                case "/CTRL-INT/1/PAUSE":
                case "/CTRL-INT/1/PLAYPAUSE":
                    // Only a connected receiver is toggled; in any other state the reply is still
                    // 204 and nothing changes.
                    if (device.Status == AirplayDevice.DeviceStatus.Connected)
                        device.ConnectToggleCommand.Execute(null);
                    return Util.HTTPResponseStatusCodes.NO_CONTENT;
            }
            return Util.HTTPResponseStatusCodes.RESOURCE_NOT_FOUND;
        }

        /// <summary>
        /// Withdraws the announcement first, then stops the listener, which ends serverThreadEntry.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (zeroConfService != null)
                    zeroConfService.Dispose();
                if (server != null)
                    server.Stop();
            }
            catch (Exception e)
            {
                Trace.TraceError("DACPServer: Unable to stop: " + e.Message);
            }
        }
    }
}
