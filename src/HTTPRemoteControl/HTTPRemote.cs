/*
 * Runs an HTTP server that lets other machines query and control the streaming devices, the
 * capture and streaming settings, the video player, the license and the application's lifetime. A
 * singleton owns a TcpListener and a background accept thread. Each accepted client is served on a
 * thread-pool task that reads requests and passes them to processRequest, which applies optional
 * Basic authentication and then routes on the method and first path segment; a plain-text V2 route
 * is handled separately. Reset moves the stop and start work onto its own background thread, and
 * starting and stopping also announce or withdraw the port over Zeroconf. Port, password and
 * on/off choices are read from and written to the application settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Mono.Zeroconf;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.CompilerServices;
using Renrilin.Video;
using Renrilin.Global;



namespace Renrilin.HTTPRemoteControl
{
    /// <summary>
    /// Singleton that holds the listener, its accept thread and the Zeroconf registration.
    /// CreateInstance builds it, and the constructor immediately queues a Reset, so the server
    /// comes up in the background after construction returns.
    /// </summary>
    class HTTPRemote
    {
        /// <summary>
        /// Written by CreateInstance and Dispose and read through Instance and IsInstanceAlive;
        /// marked volatile so those reads on other threads see the latest reference.
        /// </summary>
        private static volatile HTTPRemote instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// Held for the whole of reset, so two reset runs can never interleave their stop and start
        /// steps.
        /// </summary>
        private object syncRootReset = new Object();
        /// <summary>
        /// The listening socket. It is null whenever the server is down: StartServer sets it and
        /// StopServer clears it, and the accept loop and stopServerThread both call through it.
        /// </summary>
        private TcpListener server;
        /// <summary>
        /// The accept-loop thread. IsRemoteServerRunning treats a null or finished thread as "not
        /// running" even if the listener object still exists.
        /// </summary>
        private Thread serverThread;
        /// <summary>
        /// Background thread running reset; Reset inspects it to refuse a second reset while one is
        /// still in progress.
        /// </summary>
        private Thread resetThread;
        /// <summary>
        /// Current Zeroconf registration, or null when nothing is published.
        /// </summary>
        private Mono.Zeroconf.RegisterService zeroConfService;
        /// <summary>
        /// Shared stop request. stopServerThread sets it while tearing down and clears it after the
        /// join, StartServer clears it before launching a new loop, and the accept loop and every
        /// client loop check it between iterations.
        /// </summary>
        private bool stopServerThreadFlag = false;
        /// <summary>
        /// Setting this only updates and saves the stored choice; nothing starts or stops until
        /// reset runs and reads it.
        /// </summary>
        public bool RunRemoteServer
        {
            get { return Global.Settings.Default.RunRemoteServer; }
            set
            {
                // Saves only when the value actually changes, so repeated assignments of the same
                // value do not rewrite the settings.
                if (value != Global.Settings.Default.RunRemoteServer)
                {
                    Global.Settings.Default.RunRemoteServer = value;
                    Util.GeneralUtils.SaveSettings();
                }
            }
        }

        /// <summary>
        /// Chooses which of AutoPort and ManualPort StartServer binds and publishService
        /// advertises. Unlike the other flags, it saves on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public bool AutoPortSelection
        {
            get { return Global.Settings.Default.AutoPortSelection; }
            set
            {
                Global.Settings.Default.AutoPortSelection = value;
                Util.GeneralUtils.SaveSettings();
            }
        }

        public int ManualPort
        {
            get
            {
                // A stored value outside 1..65535 counts as unset. A free port from 49152..65535
                // is chosen, stored and saved, so a 0 written by the setter on bad input becomes a
                // fresh port on the next read. If the search returns -1, which StartServer treats
                // as "none found", -1 is stored and returned, and the next read searches again
                // because -1 is still out of range.
                if(Global.Settings.Default.RemotePortManual <= 0 || Global.Settings.Default.RemotePortManual > 65535)
                {
                    int tmp = Util.GeneralUtils.AvailableTCPPort(49152, 65535);
                    Global.Settings.Default.RemotePortManual = tmp;
                    Util.GeneralUtils.SaveSettings();
                    return tmp;
                }
                return Global.Settings.Default.RemotePortManual;
            }
            set
            {
                // Values outside 0..65535 are logged and reset the stored port to 0 without
                // saving; the getter then replaces that 0 on its next read. A value of exactly 0
                // passes this check and is stored and saved, and the getter treats it the same
                // way.
                if (value < 0 || value > 65535)
                {
                    Trace.TraceError("Port Value is out of range: " + value);
                    Global.Settings.Default.RemotePortManual = 0;
                    return;
                }

                // Writes and saves only when the port differs from the stored one.
                if (value != Global.Settings.Default.RemotePortManual)
                {
                    Global.Settings.Default.RemotePortManual = value;
                    Util.GeneralUtils.SaveSettings();
                }

                
            }
        }

        /// <summary>
        /// Same rules as ManualPort but kept in its own setting. StartServer overwrites it with a
        /// new free port whenever the stored one is busy at start time.
        /// </summary>
        public int AutoPort
        {
            get
            {
                // Out-of-range or zero means no port has been picked yet: a free dynamic port is
                // found, stored and saved before being returned.
                if(Global.Settings.Default.RemotePortAuto <= 0 || Global.Settings.Default.RemotePortAuto > 65535)
                {
                    int tmp = Util.GeneralUtils.AvailableTCPPort(49152, 65535);
                    Global.Settings.Default.RemotePortAuto = tmp;
                    Util.GeneralUtils.SaveSettings();
                    return tmp;
                }
                return Global.Settings.Default.RemotePortAuto;
            }
            set
            {
                // Out-of-range input is logged and zeroes the stored port without saving, which
                // makes the getter pick a new port on its next read.
                if (value < 0 || value > 65535)
                {
                    Trace.TraceError("Port Value is out of range 105: " + value);
                    Global.Settings.Default.RemotePortAuto = 0;
                    return;
                }

                if (value != Global.Settings.Default.RemotePortAuto)
                {
                    Global.Settings.Default.RemotePortAuto = value;
                    Util.GeneralUtils.SaveSettings();
                }
                
            }
        }
        /// <summary>
        /// Read by processRequest on every request, so a change takes effect for the next request
        /// without a restart. It is also advertised in the Zeroconf TXT record, but only when
        /// publishService runs again.
        /// </summary>
        public bool RemoteRequiresPassword
        {
            get { return Global.Settings.Default.RemoteRequiresPassword; }
            set
            {
                    Global.Settings.Default.RemoteRequiresPassword = value;
                    Util.GeneralUtils.SaveSettings();
            }
        }

        /// <summary>
        /// Stored password used by isAuthenticationInfoValid to build the expected Basic
        /// credential.
        /// </summary>
        public string RemotePassword
        {
            get { return Global.Settings.Default.RemotePassword; }
            set
            {
                // Accepts only ASCII letters and digits, at most 10 characters; anything else is
                // logged and the stored password stays as it was. For example, "abc-1" fails the
                // character check and "abcdefghijk" (11 characters) fails the length check. An
                // empty string passes both checks and is stored, and a null value makes
                // Regex.IsMatch throw ArgumentNullException.
                Regex regex = new Regex("[^a-zA-Z0-9]");
                if (regex.IsMatch(value))
                {
                    Trace.TraceError("Invalid Password - 1");
                    return;
                }
                if (value.Length > 10)
                {
                    Trace.TraceError("Password Length more than 10.");
                    return;
                }
                Global.Settings.Default.RemotePassword = value;
                Util.GeneralUtils.SaveSettings();
            }
        }

        /// <summary>
        /// True only when a listener exists and its accept thread is still alive. A listener left
        /// behind after the thread ended reports false, and reset then skips StopServer for it.
        /// </summary>
        public bool IsRemoteServerRunning
        {
            get
            {
                if (server == null)
                {
                    return false;
                }
                if (serverThread == null)
                {
                    return false;
                }
                if (!serverThread.IsAlive)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Body of the background reset. It takes syncRootReset, then restarts the server if
        /// RunRemoteServer is set (stopping a running one first) or stops it if the flag is clear.
        /// When a restart is needed, it pauses 3000 ms between tearing down the old listener and
        /// binding the new one. A server that is not running and should not run is left alone.
        /// </summary>
        private void reset()
        {
            lock (syncRootReset)
            {
                if (RunRemoteServer)
                {
                    if (IsRemoteServerRunning)
                    {
                        StopServer();
                        Thread.Sleep(3000);
                    }

                    StartServer();
                }

                else
                {
                    if (IsRemoteServerRunning)
                    {
                        StopServer();
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Returns true when a new reset thread was launched and false when the previous one is
        /// still alive. A refused request is dropped, not queued, so a caller that changed settings
        /// during a reset must call again. The thread is a background thread, so it does not keep
        /// the process alive on exit.
        /// </summary>
        public bool Reset()
        {
            if (resetThread == null || !resetThread.IsAlive)
            {
                resetThread = new Thread(reset);
                resetThread.IsBackground = true;
                resetThread.Start();
                return true;
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("A previous reset is in progress.");
                return false;
            }
        }

        /// <summary>
        /// Stops the accept thread first, because stopServerThread signals, closes the socket and
        /// joins the thread, and only then stops and clears any listener still referenced.
        /// stopServerThread returns early without touching the listener when the thread is already
        /// gone, which is why the listener is stopped again here. On both the success and failure
        /// paths the Zeroconf registration is withdrawn. The failure path also shows a message box
        /// and returns false.
        /// </summary>
        private bool StopServer()
        {
            try
            {
                stopServerThread();
                serverThread = null;
                if (server != null)
                {
                    try
                    {
                        // Errors from stopping an already closed listener are ignored so the field
                        // is still cleared.
                        server.Stop();
                    }
                    catch
                    {

                    }
                    server = null;
                }
            }
            catch (Exception ex)
            {
                if (server != null)
                {
                    try
                    {
                        server.Stop();
                    }
                    catch
                    {

                    }
                    server = null;
                }
                Trace.TraceError("Exception in stopping remote server: " + ex.Message);
                this.unpublishService();
                try
                {
                    // The message box is wrapped in its own try so that a failure to show it
                    // cannot replace the original error or skip the return.
                    System.Windows.MessageBox.Show("Could not stop remote control server:" + ex.Message, "RenriLin", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                catch
                {

                }
                return false;
            }
            this.unpublishService();
            return true;
        }

        /// <summary>
        /// Binds the configured port, starts the accept thread and then publishes the service. In
        /// auto mode a busy stored port is replaced by a newly found free one. In manual mode a
        /// busy port is an error that carries the port number into the message box. Every failure
        /// lands in the catch, which logs it, shows a message and returns false.
        /// </summary>
        private bool StartServer()
        {
            try
            {
                if (AutoPortSelection)
                {

                    // Example: if the stored AutoPort is 50000 and another program holds it, a new
                    // port is searched for in 49152..65535 and saved through the AutoPort setter
                    // before binding.
                    if (!Util.GeneralUtils.IsTCPPortAvailable(AutoPort))
                    {
                        Trace.WriteLine("Configured Port is unavailable.. will look for a new one.");
                        int newPort = Util.GeneralUtils.AvailableTCPPort(49152, 65535);
                        // -1 is the search's "nothing free" result; throwing here routes it into
                        // the common catch below.
                        if (newPort == -1)
                        {
                            Trace.TraceError("Could not find an available port for Remote Server!");
                            throw new Exception();
                        }
                        AutoPort = newPort;

                    }
                    Console.WriteLine("Port: " + AutoPort);
                    server = new TcpListener(IPAddress.Any, AutoPort);
                    // TcpListener.Start's argument is the backlog of pending, not-yet-accepted
                    // connections; clients already accepted and handed to tasks are not counted
                    // against it.
                    server.Start(maxNumOfActiveConnections);
                }

                else
                {

                    if (!Util.GeneralUtils.IsTCPPortAvailable(ManualPort))
                    {
                        Console.WriteLine("The configured port number for HTTP remote was unavailable. Change the port number or set to auto.");
                        Trace.TraceError("The configured port number for HTTP remote was unavailable.");
                        Exception ex = new Exception("The selected port number, " + ManualPort + " is in use.");
                        throw ex;
                    }


                    // If a stop request is currently in progress, the manual path returns false
                    // before binding anything.
                    if(this.stopServerThreadFlag)
                    {
                        return false;
                    }
                    server = new TcpListener(IPAddress.Any, ManualPort);
                    server.Start(maxNumOfActiveConnections);
                }
                                
                // A leftover accept thread is stopped and joined before it is replaced, so at most
                // one accept loop exists at a time.
                if (serverThread != null)
                {
                    stopServerThread();
                    serverThread = null;
                }
                serverThread = new Thread(serverThreadEntry);
                serverThread.Name = "RemoteServerThread";
                serverThread.IsBackground = true;
                // Cleared just before the thread starts so that a stale stop request cannot make
                // the new accept loop exit on its first check.
                stopServerThreadFlag = false;
                serverThread.Start();
                // Publishing comes last, so the announced port is already bound and accepting.
                publishService();
            }
            catch (Exception ex)
            {
                // A failure after the server thread started (such as announcing it) stops the
                // listener and the thread too, so nothing keeps answering on the port.
                stopServerThread();
                server = null;
                Trace.TraceError("Exception in starting remote server: " + ex.Message);
                try
                {
                    System.Windows.MessageBox.Show("Could not start remote control server:" + ex.Message, "RenriLin", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                catch
                {

                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Registers the server as an _http._tcp service in the local domain, unless
        /// GlobalFlags.StopRemoteZeroConf is set. The service name is the machine name followed by
        /// a fixed suffix. The advertised port comes from the same setting StartServer bound, and
        /// the TXT record tells clients whether a password is required.
        /// </summary>
        private void publishService()
        {
            if (GlobalFlags.StopRemoteZeroConf)
            {
                return;
            }

            zeroConfService = new Mono.Zeroconf.RegisterService();
            zeroConfService.Name = Environment.MachineName + "@RenriLin";
            zeroConfService.RegType = "_http._tcp";
            zeroConfService.ReplyDomain = "local.";
            if (AutoPortSelection)
            {
                // The Zeroconf port field is a short, and the cast keeps the same 16 bits: a port
                // of 49152, which is above short.MaxValue, is stored as -16384.
                zeroConfService.Port = (short)AutoPort;
            }
            else
            {
                zeroConfService.Port = (short)ManualPort;
            }
            Mono.Zeroconf.TxtRecord txt = new Mono.Zeroconf.TxtRecord();
            // Written as bool.ToString(), so the record value is "True" or "False".
            txt.Add("Password", RemoteRequiresPassword.ToString());
            zeroConfService.TxtRecord = txt;
            zeroConfService.Response += new RegisterServiceEventHandler(zeroConfService_Response);
            zeroConfService.Register();
        }

        /// <summary>
        /// Logs every registration response through TraceError, whether it reports success or
        /// failure, with the error code and the registered flag.
        /// </summary>
        private void zeroConfService_Response(object o, RegisterServiceEventArgs args)
        {
            Trace.TraceError("HTTPRemote: " + args.ServiceError + ":" + args.IsRegistered);
        }

        /// <summary>
        /// Disposing the registration withdraws the service. Errors are swallowed and the field is
        /// cleared either way. When GlobalFlags.StopRemoteZeroConf is set, the method returns
        /// before touching anything, matching publishService, which then never registered anything.
        /// </summary>
        private void unpublishService()
        {
            if (GlobalFlags.StopRemoteZeroConf)
            {
                return;
            }


            if (zeroConfService != null)
            {
                try
                {
                    zeroConfService.Dispose();
                }
                catch (Exception)
                {

                }
            }
            zeroConfService = null;
            
        }
        /// <summary>
        /// Ends the accept loop. It sets the stop flag, then stops the listener and shuts down,
        /// closes and disposes its socket. Each step is wrapped separately so one failure does not
        /// skip the others. Closing the socket makes the blocked AcceptTcpClient throw, which the
        /// loop treats as a normal exit. The method then joins the thread and clears the flag. A
        /// null or already finished thread returns immediately without touching the listener.
        /// </summary>
        private void stopServerThread()
        {
            if (serverThread == null)
            {
                return;
            }
            if (!serverThread.IsAlive)
            {
                serverThread = null;
                return;
            }

            stopServerThreadFlag = true;
            try
            {
                server.Stop();
            }
            catch
            { }
            try
            {
                server.Server.Shutdown(SocketShutdown.Both);
            }
            catch
            {

            }
            try
            {
                server.Server.Close();
            }
            catch
            {
            }
            try
            {
                server.Server.Dispose();
            }
            catch
            {
            }
            // Join has no timeout: it depends on the socket close above to unblock
            // AcceptTcpClient, and returns only after serverThreadEntry has finished its own
            // cleanup.
            serverThread.Join();
            serverThread = null;
            // Cleared after the join so the next StartServer and any client loops still running do
            // not keep seeing a stop request.
            stopServerThreadFlag = false;

            return;
        }

        /// <summary>
        /// Accept loop run on serverThread. Each accepted client is passed to a thread-pool task,
        /// so a slow client never holds up the next accept. A SocketException, which is what
        /// closing the listener produces, ends the loop quietly. Any other exception is logged,
        /// stops the listener and shows a message box. On every exit path the listener is stopped
        /// once more before the thread ends.
        /// </summary>
        private void serverThreadEntry()
        {
            try
            {
                while (!stopServerThreadFlag)
                {
                    try
                    {
                        // Blocks until a client connects or the listener is closed.
                        System.Net.Sockets.TcpClient client = server.AcceptTcpClient();
                        // client is declared inside the loop, so each lambda captures its own
                        // connection rather than a shared variable.
                        Task.Run(() => _handleClient(client));
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("ServerThread Died due to an error:" + ex.Message);
                if (server != null)
                {
                    try
                    {
                        server.Stop();
                    }
                    catch (Exception ex2)
                    {
                        Trace.TraceError("Unable to stop server 332: " + ex2.Message);
                    }
                }
                try
                {
                    System.Windows.MessageBox.Show("There was a problem running remote control server:" + ex.Message, "RenriLin", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                catch
                {

                }
            }
            // Runs after both the normal break and the error path, so the port is released however
            // the loop ended.
            if (server != null)
            {
                try
                {
                    server.Stop();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Unable to stop server 571: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Serves one connection for as many requests as the client keeps it open. Each pass reads
        /// a request, builds a response (an exception or a null from processRequest becomes a 500),
        /// copies the request's protocol onto the response, writes it and then decides whether to
        /// continue. The connection closes after the reply to an unreadable request, a User-Agent
        /// beginning with TRIAL2, an explicit "Connection: close" on HTTP/1.1 or later, or any
        /// request below HTTP/1.1. Any exception ends the loop, and the client is closed on every
        /// exit path.
        /// </summary>
        private void _handleClient(TcpClient client)
        {
            Console.WriteLine("_handleClient enter");
            try
            {
                NetworkStream ns = client.GetStream();


                // The stop flag is checked only between requests; a client blocked while reading
                // is ended by the stream failing, not by this check.
                while(!stopServerThreadFlag)
                {
                    // Blocks until a request arrives. A null result means no usable request could
                    // be read, and processRequest answers that with a 400.
                    Util.WebRequest request = Util.WebRequest.ReadRequestFromStream(ns);
                    Util.WebResponse response = null;
                    try
                    {
                        // Exceptions thrown while handling a request are turned into a 500 here,
                        // so one bad request does not drop the connection.
                        response = processRequest(request);
                    }
                    catch
                    {
                        response = Util.WebResponse.CreateInternalServerErrorResponse();
                    }
                    if(response == null)
                    {
                        response = Util.WebResponse.CreateInternalServerErrorResponse();
                    }
                    // The reply takes the request's protocol and version, so an HTTP/1.0 client
                    // gets a 1.0 status line. An unreadable request keeps the response's defaults.
                    if (request != null)
                    {
                        response.ProtocolVersion = request.ProtocolVersion;
                        response.Protocol = request.Protocol;
                    }
                    byte[] responseBytes = response.GetBytes();
                    ns.Write(responseBytes, 0, responseBytes.Length);
                    // A request that could not be read leaves nothing to go on: the reply ends the connection.
                    if (request == null)
                    {
                        break;
                    }

                    // Headers are looked up by upper-case names. A client whose User-Agent starts
                    // with TRIAL2, in any case, gets exactly one response per connection.
                    if (request.Headers["USER-AGENT"] != null && request.Headers["USER-AGENT"].ToUpper().StartsWith("TRIAL2"))
                    {
                        try
                        {
                            ns.Close();
                            client.Close();
                            break;
                        }
                        catch
                        {
                            break;
                        }
                    }


                    // Example: "HTTP/1.1" with "Connection: keep-alive" or no Connection header
                    // loops for the next request, while "HTTP/1.0" closes after this response
                    // whatever its headers say.
                    if (request.ProtocolVersion >= 1.1)
                    {
                        if (request.Headers["CONNECTION"] != null && request.Headers["CONNECTION"].ToUpper() == "CLOSE")
                        {
                            try
                            {
                                ns.Close();
                                client.Close();
                                break;
                            }
                            catch
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            ns.Close();
                            client.Close();
                            break;
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
            }


            catch (Exception ex)
            {
                Console.WriteLine("HTTPRemote handleClient Exc: " + ex.Message);
            }
            // Closing again after the stream may already be closed is harmless here because any
            // error is swallowed.
            try
            {
                client.Close();
            }
            catch
            {

            }
            Console.WriteLine("_handleClient exit");
        }

        /// <summary>
        /// Entry point for every request. A null request gets a 400. When a password is required,
        /// it is checked before any routing. GET and OPTIONS are handled identically as reads and
        /// PUT as writes, and any other method gets a 400. The URI is split on "/" with empty
        /// segments dropped, so "/DEVICES/Living%20Room/LOG" gives ["DEVICES", "Living%20Room",
        /// "LOG"]. Resource names are matched case-sensitively with StartsWith, so "devices" does
        /// not match while "DEVICESX" does.
        /// </summary>
        private Util.WebResponse processRequest(Util.WebRequest request)
        {
            if(request == null)
            {
                return Util.WebResponse.CreateBadRequestResponse("Request is null");
            }

            // Expects "Authorization: Basic <token>". A missing header, a different scheme or a
            // wrong token all get the same auth-error response, and the scheme name is compared
            // case-insensitively.
            if(RemoteRequiresPassword)
            {
                if(request.Headers["AUTHORIZATION"] == null)
                {
                    return Util.WebResponse.CreateAuthErrorResponse();
                }
                // Only the second space-separated piece is checked. "Basic  abc=" with two spaces
                // splits into ["Basic", "", "abc="], so token 1 is empty and authentication fails.
                string[] authTokens = request.Headers["AUTHORIZATION"].Split(new char[] { ' ' });
                if (authTokens.Length < 2)
                {
                    return Util.WebResponse.CreateAuthErrorResponse();
                }
                if (authTokens[0].ToUpper() != "BASIC")
                {
                    return Util.WebResponse.CreateAuthErrorResponse();
                }
                if (!isAuthenticationInfoValid(authTokens[1]))
                {
                    return Util.WebResponse.CreateAuthErrorResponse();
                }
            }

            if (request.Method.StartsWith("GET") || request.Method.StartsWith("OPTIONS"))
            {
                string[] tokens = request.RequestURI.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                if(tokens == null || tokens.Length == 0)
                {
                    return Util.WebResponse.CreateBadRequestResponse("Cannot parse resource request.");
                }

                // Paths whose first segment starts with V2 are sent to the plain-text handler
                // before any of the other routes are considered.
                if(tokens[0].StartsWith("V2"))
                {
                    return processRequestV2(request);
                }

                // GET on DEVICES: one segment lists all devices, two return one device, and three
                // with the exact segment LOG return that device's log as HTML text. Any other
                // depth or name gets a 400.
                if (tokens[0].StartsWith("DEVICES"))
                {
                    //List of DEVICES
                    if(tokens.Length == 1)
                    {
                        string jsonBody = JSONUtils.GetDevices();
                        if(jsonBody == null)
                        {
                            return Util.WebResponse.CreateInternalServerErrorResponse();
                        }
                        return Util.WebResponse.CreateOKResponse("application/json", jsonBody);
                    }
                    else if (tokens.Length >= 2)
                    {
                        // Device routes need a live DeviceController; without one they return 500
                        // rather than 404.
                        if (!DeviceController.IsInstanceAlive())
                        {
                            return Util.WebResponse.CreateInternalServerErrorResponse("Device Controller is unavailble.");
                        }
                        AirplayDevice requestedDevice = null;
                        // The name is URL-decoded first, so "Living%20Room" is compared as "Living
                        // Room". Both sides are upper-cased, making the match case-insensitive,
                        // and the first device that matches wins.
                        string requestedDeviceFullName = System.Uri.UnescapeDataString(tokens[1]);
                        foreach(AirplayDevice d in DeviceController.Instance.Devices)
                        {
                            if(d.FullName.ToUpper() == requestedDeviceFullName.ToUpper())
                            {
                                requestedDevice = d;
                                break;
                            }
                        }
                        if(requestedDevice == null)
                        {
                            // No device with that full name gives a 404.
                            return new Util.WebResponse(Util.HTTPResponseStatusCodes.RESOURCE_NOT_FOUND);
                        }
                        if(tokens.Length == 2)
                        {
                            //GET INFO ABOUT DEVICE
                            string jsonBody = JSONUtils.GetDevice(requestedDevice);
                            if(jsonBody == null)
                            {
                                return Util.WebResponse.CreateInternalServerErrorResponse();
                            }
                            return Util.WebResponse.CreateOKResponse("application/json", jsonBody);
                        }
                        else if (tokens.Length == 3)
                        {
                            string commandOrParameter = System.Uri.UnescapeDataString(tokens[2]);
                            // Compared after URL-decoding but case-sensitively, so "log" is
                            // treated as an unknown resource.
                            if(commandOrParameter == "LOG")
                            {
                                string logResponse = requestedDevice.LogQ.GetAllLog();
                                return Util.WebResponse.CreateOKResponse("text/html; charset=utf-8", logResponse);
                            }
                            else
                            {
                                return Util.WebResponse.CreateBadRequestResponse("Unknown resource request.");
                            }                         
                        }
                        else
                        {
                            return Util.WebResponse.CreateBadRequestResponse("Invalid number of tokens.");
                        }
                    }
                }
                else if (tokens[0].StartsWith("STREAMINGMODE"))
                {
                    //GET 
                    if (tokens.Length == 1)
                    {
                        //GET DEVICE STREAMING MODE PARAMETERS
                        string resultStreamInfo = JSONUtils.GetStreamingModeInfo();
                        // The JSONUtils getters return null when they cannot build the body, and
                        // each single-segment route maps that null to a 500; extra segments get a
                        // 400.
                        if (resultStreamInfo == null)
                        {
                            return Util.WebResponse.CreateInternalServerErrorResponse();
                        }
                        return Util.WebResponse.CreateOKResponse("application/json", resultStreamInfo);
                    }
                    else
                    {
                        return Util.WebResponse.CreateBadRequestResponse("Too many tokens.");
                    }
                }
                else if (tokens[0].StartsWith("CAPTUREMODE"))
                {
                    //GET 
                    if (tokens.Length == 1)
                    {
                        //GET DEVICE CAPTURE MODE PARAMETERS
                        string resultCaptureMode = JSONUtils.GetCaptureMode();
                        if (resultCaptureMode == null)
                        {
                            return Util.WebResponse.CreateInternalServerErrorResponse();
                        }
                        return Util.WebResponse.CreateOKResponse("application/json", resultCaptureMode);
                    }
                    else
                    {
                        return Util.WebResponse.CreateBadRequestResponse("Too many tokens.");
                    }
                }
                else if (tokens[0].StartsWith("LISTOFCAPTUREDEVICES"))
                {
                    //GET 
                    if (tokens.Length == 1)
                    {
                        //GET DEVICE Capture DEVICE LIST
                        string resultDeviceList = JSONUtils.GetListOfCaptureDevices();
                        if (resultDeviceList == null)
                        {
                            // Unlike the other routes, a null here carries a message saying no
                            // capture devices were found.
                            return Util.WebResponse.CreateInternalServerErrorResponse("No capture devices found.");
                        }
                        return Util.WebResponse.CreateOKResponse("application/json", resultDeviceList);
                    }
                    else
                    {
                        return Util.WebResponse.CreateBadRequestResponse("Too many tokens.");
                    }
                }
                else if (tokens[0].StartsWith("LISTOFRENDERDEVICES"))
                {
                    //GET 
                    if (tokens.Length == 1)
                    {
                        //GET DEVICE Render DEVICE LIST
                        string resultDeviceList = JSONUtils.GetListOfRenderDevices();
                        if (resultDeviceList == null)
                        {
                            return Util.WebResponse.CreateInternalServerErrorResponse("No render devices found.");
                        }
                        return Util.WebResponse.CreateOKResponse("application/json", resultDeviceList);
                    }
                    else
                    {
                        return Util.WebResponse.CreateBadRequestResponse("Too many tokens.");
                    }
                }
                else if (tokens[0].StartsWith("VIDEOPLAYER"))
                {
                    //GET 
                    if (tokens.Length == 1)
                    {
                        //GET VIDEOPLAYER INFO
                        string resultVideoPlayerInfo = JSONUtils.GetVideoPlayerInfo();
                        if (resultVideoPlayerInfo == null)
                        {
                            return Util.WebResponse.CreateInternalServerErrorResponse("Video Player info could not be retrieved. ");
                        }
                        return Util.WebResponse.CreateOKResponse("application/json", resultVideoPlayerInfo);
                    }
                    else
                    {
                        return Util.WebResponse.CreateBadRequestResponse("Too many tokens");
                    }
                }
                else if (tokens[0].StartsWith("LICENSE"))
                {
                    //GET 
                    if (tokens.Length == 1)
                    {
                        //GET LICENSE INFO
                        string result = JSONUtils.GetLicenseInfo();
                        if (result == null)
                        {
                            return Util.WebResponse.CreateInternalServerErrorResponse("License info could not be retrieved. ");
                        }
                        return Util.WebResponse.CreateOKResponse("application/json", result);
                    }
                    else
                    {
                        return Util.WebResponse.CreateBadRequestResponse("Too many tokens");
                    }
                }
                else if (tokens[0].StartsWith("MASTER"))
                {
                    //GET 
                    if (tokens.Length == 1)
                    {
                        //GET MASTER INFO
                        string result = JSONUtils.GetMasterInfo();
                        if (result == null)
                        {
                            return Util.WebResponse.CreateInternalServerErrorResponse("Master info could not be retrieved. ");
                        }
                        return Util.WebResponse.CreateOKResponse("application/json", result);
                    }
                    else
                    {
                        return Util.WebResponse.CreateBadRequestResponse("Too many tokens");
                    }
                }

                // A first segment that matches none of the names above gets a 404.
                return new Util.WebResponse(Util.HTTPResponseStatusCodes.RESOURCE_NOT_FOUND);
            }
            else if (request.Method.StartsWith("PUT"))
            {
                // PUT bodies are URL-decoded and parsed into a key/value dictionary. MASTER,
                // STREAMINGMODE, CAPTUREMODE and FUNCTIONS upper-case the whole body first, so
                // their keys and values are matched in upper case. DEVICES, VIDEOPLAYER and
                // LICENSE keep the original case and copy the result into an OrdinalIgnoreCase
                // dictionary, so keys match in any case while values such as passwords, paths and
                // license keys keep their case.
                string[] tokens = request.RequestURI.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                if(tokens == null  || tokens.Length == 0)
                {
                    return Util.WebResponse.CreateBadRequestResponse("No resource requested.");
                }

                if (tokens[0].StartsWith("MASTER"))
                {
                    //PERFORM MASTER OPERATION
                    if (request.Content.Length == 0)
                    {
                        // Checks the body's byte length; some other routes check the decoded
                        // string length instead.
                        Trace.WriteLine("ProcessRequest Error 809: Body Length is zero.");
                        return Util.WebResponse.CreateBadRequestResponse("Body Length is zero.");
                    }
                    // Because the body is upper-cased before parsing, a value of "connect" arrives
                    // as "CONNECT".
                    Dictionary<string, string> deviceCommands = JSONUtils.GetCommandDictionary(System.Uri.UnescapeDataString(request.ContentInStr.ToUpper()));
                    if (deviceCommands == null || deviceCommands.Count == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error 818: Body cannot be parsed.");
                        return Util.WebResponse.CreateBadRequestResponse(" Body cannot be parsed.");
                    }
                    if (!DeviceController.IsInstanceAlive())
                    {
                        Trace.WriteLine("ProcessRequest Error 824: DeviceController instance not alive.");
                        return Util.WebResponse.CreateInternalServerErrorResponse();
                    }
                    // Commands are applied one by one as the loop reaches them. An unknown key or
                    // bad value returns a 400 at that point, but commands already applied earlier
                    // in the loop stay in effect.
                    foreach (KeyValuePair<string, string> c in deviceCommands)
                    {
                        if (c.Key.ToUpper() == "VOLUME")
                        {
                            int volume = 0;
                            if (Int32.TryParse(c.Value, out volume))
                            {
                                DeviceController.Instance.MasterVolume = volume;
                            }
                            else
                            {
                                return Util.WebResponse.CreateBadRequestResponse("Cannot parse volume level.");
                            }
                        }
                        else if (c.Key.ToUpper() == "STATUS")
                        {
                            // StartsWith means any value beginning with CONNECT counts.
                            // "DISCONNECT" does not start with CONNECT, so the two never overlap.
                            if (c.Value.ToUpper().StartsWith("CONNECT"))
                            {
                                // Work on the controller is queued onto the UI thread with
                                // BeginInvoke and not awaited, so the 200 returned below means the
                                // command was accepted, not that the connection has finished.
                                Application.Current.Dispatcher.BeginInvoke((Action)delegate {                                  
                                    DeviceController.Instance.ConnectAll(true);
                                });
                            }
                            else if (c.Value.ToUpper().StartsWith("DISCONNECT"))
                            {
                                Application.Current.Dispatcher.BeginInvoke((Action)delegate {

                                    DeviceController.Instance.DisconnectAll();
                                });
                            }
                            else
                            {
                                return Util.WebResponse.CreateBadRequestResponse("Unknown Status request.");
                            }
                        }
                        else
                        {
                            return Util.WebResponse.CreateBadRequestResponse("Unknown command");
                        }

                    }

                    return Util.WebResponse.CreateOKResponse();

                }
                else if (tokens[0].StartsWith("DEVICES"))
                {
                    //PERFORM OPERATION ON DEVICE
                    if (tokens.Length < 2)
                    {
                        return Util.WebResponse.CreateBadRequestResponse("Unable to understand the request.");
                    }
                    if (!DeviceController.IsInstanceAlive())
                    {
                        return Util.WebResponse.CreateInternalServerErrorResponse("Device Controller is unavailble.");
                    }
                    AirplayDevice deviceRequested = null;
                    string deviceRequestedFullName = System.Uri.UnescapeDataString(tokens[1]);
                    foreach (AirplayDevice d in DeviceController.Instance.Devices)
                    {
                        if (d.FullName.ToUpper() == deviceRequestedFullName.ToUpper())
                        {
                            deviceRequested = d;
                            break;
                        }
                    }
                    if (deviceRequested == null)
                    {
                        return new Util.WebResponse(Util.HTTPResponseStatusCodes.RESOURCE_NOT_FOUND);
                    }
                    // An empty body is rejected before parsing; an empty command set passes the
                    // null check below and returns 200 with no change.
                    if (request.Content.Length == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error: Body Length is zero.");
                        return Util.WebResponse.CreateBadRequestResponse("Body length is zero.");
                    }

                    Dictionary<string, string> deviceCommands = JSONUtils.GetCommandDictionary(System.Uri.UnescapeDataString(request.ContentInStr));
                    // A parsed body holding two keys that differ only by case, such as "Volume"
                    // and "VOLUME", makes this copy throw ArgumentException, and _handleClient
                    // turns that into a 500.
                    Dictionary<string, string> deviceCommandsCaseInsensitive = deviceCommands == null ? null : new Dictionary<string, string>(deviceCommands, StringComparer.OrdinalIgnoreCase);

                    if (deviceCommandsCaseInsensitive == null)
                    {
                        return Util.WebResponse.CreateBadRequestResponse("Command format is invalid or commands are missing.");
                    }
                    foreach (KeyValuePair<string, string> c in deviceCommandsCaseInsensitive)
                    {
                        if (c.Key.ToUpper() == "VOLUME")
                        {
                            int volume = 0;
                            if (Int32.TryParse(c.Value, out volume))
                            {
                                deviceRequested.Volume = volume;
                            }
                            else
                            {
                                return Util.WebResponse.CreateBadRequestResponse("Cannot parse volume level.");
                            }
                        }
                        else if (c.Key.ToUpper() == "STATUS")
                        {
                            if (c.Value.ToUpper().StartsWith("CONNECT"))
                            {
                                // CONNECT acts only on a Disconnected device; any other state is
                                // skipped without an error. RemoteControlled is set and any
                                // PASSWORD from the same body is applied before the toggle,
                                // whatever position that key has in the body.
                                if (deviceRequested.Status != AirplayDevice.DeviceStatus.Disconnected)
                                {
                                    continue;
                                }
                                deviceRequested.RemoteControlled = true;
                                if (deviceCommandsCaseInsensitive.ContainsKey("PASSWORD"))
                                {
                                    deviceRequested.Password = deviceCommandsCaseInsensitive["PASSWORD"];


                                }
                                // A hidden device gets the flag and password but no connect
                                // toggle.
                                if (!deviceRequested.IsHidden)
                                {
                                    Application.Current.Dispatcher.BeginInvoke((Action)delegate {
                                        deviceRequested.ConnectToggleCommand.Execute(null);
                                    });
                                }
                            }
                            else if (c.Value.ToUpper().StartsWith("DISCONNECT"))
                            {
                                // DISCONNECT acts only when the device is Connected or Connecting;
                                // Disconnecting or Disconnected devices are skipped, so the shared
                                // toggle command is not run in the wrong direction.
                                if(deviceRequested.Status != AirplayDevice.DeviceStatus.Connected && deviceRequested.Status != AirplayDevice.DeviceStatus.Connecting)
                                {
                                    continue;
                                }

                                Application.Current.Dispatcher.BeginInvoke((Action)delegate {
                                    deviceRequested.ConnectToggleCommand.Execute(null);
                                });
                            }
                            else
                            {
                                return Util.WebResponse.CreateBadRequestResponse("Unknown Status request.");
                            }
                        }
                        else if (c.Key.ToUpper() == "PASSWORD")
                        {
                            // PASSWORD on its own just stores the password, for use by a later
                            // CONNECT.
                            deviceRequested.Password = c.Value;
                        }
                        else
                        {
                            return Util.WebResponse.CreateBadRequestResponse("Unknown command");
                        }
                    }

                    return Util.WebResponse.CreateOKResponse();

                }
                else if (tokens[0].StartsWith("STREAMINGMODE"))
                {
                    if (request.ContentInStr.Length == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error 2: Body Length is zero.");
                        return Util.WebResponse.CreateBadRequestResponse("Body length is zero.");
                    }
                    Dictionary<string, string> streamingModeCommands = JSONUtils.GetCommandDictionary(System.Uri.UnescapeDataString(request.ContentInStr.ToUpper()));
                    // One or two entries are accepted: STREAMINGMODE, plus BUFFERSIZE for CUSTOM.
                    // The values are upper-cased, so "normal" in the body matches NORMAL.
                    if (streamingModeCommands == null || streamingModeCommands.Count == 0 || streamingModeCommands.Count > 2)
                    {
                        Trace.WriteLine("ProcessRequest Error 595: Body cannot be parsed.");
                        return Util.WebResponse.CreateBadRequestResponse("Body cannot be parsed.");
                    }
                    if (!streamingModeCommands.ContainsKey("STREAMINGMODE"))
                    {
                        Trace.WriteLine("ProcessRequest Error 601: Streaming Mode missing in PUT.");
                        return Util.WebResponse.CreateBadRequestResponse("Streaming Mode command is missing.");
                    }


                    // Checked after the body has been validated, so a malformed body gets a 400
                    // even when the audio source is missing.
                    if (!AudioSource.IsInstanceAlive())
                    {
                        Trace.WriteLine("ProcessRequest Error 607: AudioSource instance not alive.");
                        return Util.WebResponse.CreateInternalServerErrorResponse();
                    }

                    if (streamingModeCommands["STREAMINGMODE"] == "NORMAL")
                    {
                        AudioSource.Instance.StreamingMode = StreamingModeEnum.Normal;
                        return Util.WebResponse.CreateOKResponse();
                    }
                    if (streamingModeCommands["STREAMINGMODE"] == "REALTIME")
                    {
                        AudioSource.Instance.StreamingMode = StreamingModeEnum.RealTime;
                        return Util.WebResponse.CreateOKResponse();
                    }
                    if (streamingModeCommands["STREAMINGMODE"] == "BUFFERED")
                    {
                        AudioSource.Instance.StreamingMode = StreamingModeEnum.Buffered;
                        return Util.WebResponse.CreateOKResponse();
                    }
                    if (streamingModeCommands["STREAMINGMODE"] == "CUSTOM")
                    {
                        // CUSTOM needs an integer BUFFERSIZE. For example,
                        // {"STREAMINGMODE":"CUSTOM","BUFFERSIZE":"4096"} stores 4096 as the
                        // configured size and then switches the mode.
                        if (!streamingModeCommands.ContainsKey("BUFFERSIZE"))
                        {
                            Trace.WriteLine("ProcessRequest Error 628: BufferSize is missing from the request.");
                            return Util.WebResponse.CreateBadRequestResponse("Buffer size is missing from the request.");
                        }
                        int bufferSize;
                        if (!Int32.TryParse(streamingModeCommands["BUFFERSIZE"], out bufferSize))
                        {
                            Trace.WriteLine("ProcessRequest Error 635: Could not parse buffer size.");
                            return Util.WebResponse.CreateBadRequestResponse("Could not parse buffer size.");
                        }
                        AudioSource.Instance.ConfiguredBufferSize = (uint)bufferSize;
                        AudioSource.Instance.StreamingMode = StreamingModeEnum.Custom;
                        return Util.WebResponse.CreateOKResponse();
                    }
                    Trace.WriteLine("ProcessRequest Error 645: Unknown Streaming mode requested.");
                    return Util.WebResponse.CreateBadRequestResponse("Unknown streaming mode requested.");
                }
                else if (tokens[0].StartsWith("CAPTUREMODE"))
                {
                    if (request.ContentInStr.Length == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error 715: Body Length is zero.");
                        return Util.WebResponse.CreateBadRequestResponse("Body Length is zero.");
                    }
                    Dictionary<string, string> commands = JSONUtils.GetCommandDictionary(System.Uri.UnescapeDataString(request.ContentInStr.ToUpper()));
                    if (commands == null || commands.Count == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error 721: Body cannot be parsed.");
                        return Util.WebResponse.CreateBadRequestResponse(" Body cannot be parsed.");
                    }
                    if (!commands.ContainsKey("CAPTUREMODE"))
                    {
                        Trace.WriteLine("ProcessRequest Error 729: Capture Mode missing in PUT.");
                        return Util.WebResponse.CreateBadRequestResponse("Capture Mode missing in PUT.");
                    }
                    if (!AudioSource.IsInstanceAlive())
                    {
                        Trace.WriteLine("ProcessRequest Error 735: AudioSource instance not alive.");
                        return Util.WebResponse.CreateInternalServerErrorResponse("Audio Source instance is unavailable.");
                    }
                    // Capture settings can only change while the audio source allows it; otherwise
                    // the request gets a 500 with the reason.
                    if (!AudioSource.Instance.CanModifySettings)
                    {
                        Trace.WriteLine("ProcessRequest Error 742: Cannot Modify capture settings as capturing is active.");
                        return Util.WebResponse.CreateInternalServerErrorResponse("Cannot Modify capture settings as capturing is active.");
                    }
                    // DIRECT maps to loopback on the default output endpoint, SPECIFIC to a chosen
                    // endpoint and VIRTUAL to a capture and render pair; any other value gets a
                    // 400.
                    if (commands["CAPTUREMODE"] == "DIRECT")
                    {
                        AudioSource.Instance.CaptureMode = CaptureModeEnum.WASAPI_LOOPBACK_ON_DEFAULT_OUT_EP;
                        return Util.WebResponse.CreateOKResponse();
                    }
                    else if (commands["CAPTUREMODE"] == "SPECIFIC")
                    {
                        if (!commands.ContainsKey("SPECIFIC_ID") || commands["SPECIFIC_ID"].Length == 0)
                        {
                            Trace.WriteLine("ProcessRequest Error 1118: SPECIFIC_ID is missing from the request.");
                            return Util.WebResponse.CreateBadRequestResponse("SPECIFIC_ID is missing from the request.");
                        }
                        // The body was upper-cased, so list IDs are upper-cased before comparing.
                        // An ID "abc1" sent in the body arrives as "ABC1" and still matches a
                        // listed "abc1".
                        int inDeviceIndex = (AudioSource.Instance.ListOfAllDevices).FindIndex(item => item.ID.ToUpper() == commands["SPECIFIC_ID"]);
                        if (inDeviceIndex < 0)
                        {
                            Trace.WriteLine("ProcessRequest Error 1126: Could not find the device in the list.");
                            return Util.WebResponse.CreateBadRequestResponse("Could not find the device in the list.");
                        }
                        AudioSource.Instance.SpecificEndpointDeviceInfo = AudioSource.Instance.ListOfAllDevices[inDeviceIndex];
                        AudioSource.Instance.CaptureMode = CaptureModeEnum.SPECIFIC_ENDPOINT;
                        return Util.WebResponse.CreateOKResponse();
                    }
                    else if (commands["CAPTUREMODE"] == "VIRTUAL")
                    {
                        if(!commands.ContainsKey("VIRTUAL_IN_ID") || commands["VIRTUAL_IN_ID"].Length == 0)
                        {
                            Trace.WriteLine("ProcessRequest Error 755: VIRTUAL_IN_ID is missing from the request.");
                            return Util.WebResponse.CreateBadRequestResponse("VIRTUAL_IN_ID is missing from the request.");
                        }
                        if (!commands.ContainsKey("VIRTUAL_OUT_ID") || commands["VIRTUAL_OUT_ID"].Length == 0)
                        {
                            Trace.WriteLine("ProcessRequest Error 761: VIRTUAL_OUT_ID is missing from the request.");
                            return Util.WebResponse.CreateBadRequestResponse("VIRTUAL_OUT_ID is missing from the request.");
                        }
                        // Both lookups run before either result is checked; the capture device is
                        // reported missing first when both are absent.
                        int inDeviceIndex = (AudioSource.Instance.ListOfCaptureDevices).FindIndex(item => item.ID.ToUpper() == commands["VIRTUAL_IN_ID"]);
                        int outDeviceIndex = (AudioSource.Instance.ListOfRenderDevices).FindIndex(item => item.ID.ToUpper() == commands["VIRTUAL_OUT_ID"]);
                        if(inDeviceIndex < 0)
                        {
                            Trace.WriteLine("ProcessRequest Error 769: Could not find the Capture device in the list.");
                            return Util.WebResponse.CreateBadRequestResponse("Could not find the Capture device in the list.");
                        }
                        if(outDeviceIndex<0)
                        {
                            Trace.WriteLine("ProcessRequest Error 775: Could not find the Render device in the list.");
                            return Util.WebResponse.CreateBadRequestResponse("Could not find the Render device in the list.");
                        }
                        // Both endpoints are stored before CaptureMode switches to VIRTUAL_CABLE.
                        AudioSource.Instance.VCLineInDeviceInfo = AudioSource.Instance.ListOfCaptureDevices[inDeviceIndex];
                        AudioSource.Instance.VCLineOutDeviceInfo = AudioSource.Instance.ListOfRenderDevices[outDeviceIndex];
                        AudioSource.Instance.CaptureMode = CaptureModeEnum.VIRTUAL_CABLE;
                        return Util.WebResponse.CreateOKResponse();
                    }

                    Trace.WriteLine("ProcessRequest Error 769: Unknown capture mode.");
                    return Util.WebResponse.CreateBadRequestResponse("Unknown capture mode.");
                }
                else if (tokens[0].StartsWith("VIDEOPLAYER"))
                {
                    //PERFORM VIDEOPLAYER OPERATION
                    if (request.ContentInStr.Length == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error 823: Body Length is zero.");
                        return Util.WebResponse.CreateBadRequestResponse("Zero Body Length.");
                    }
                    Dictionary<string, string> vPlayerCommands = JSONUtils.GetCommandDictionary(System.Uri.UnescapeDataString(request.ContentInStr));
                    Dictionary<string, string> vPlayerCommandsCaseInsensitive = vPlayerCommands == null ? null : new Dictionary<string, string>(vPlayerCommands, StringComparer.OrdinalIgnoreCase);
                    if (vPlayerCommandsCaseInsensitive == null || vPlayerCommandsCaseInsensitive.Count == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error 831: Body cannot be parsed.");
                        return Util.WebResponse.CreateBadRequestResponse("Body cannot be parsed");
                    }

                    // Only one action runs per request, in priority order: STOP=true, then a
                    // non-empty VIDEOLOCATION, then SYSTEMLATENCY. A body with both STOP and
                    // VIDEOLOCATION only stops.
                    if (vPlayerCommandsCaseInsensitive.ContainsKey("STOP") && vPlayerCommandsCaseInsensitive["STOP"].ToUpper() == "TRUE")
                    {
                        VLCController.Instance.StopVLC();
                        return Util.WebResponse.CreateOKResponse();
                    }
                    else if (vPlayerCommandsCaseInsensitive.ContainsKey("VIDEOLOCATION") && vPlayerCommandsCaseInsensitive["VIDEOLOCATION"].Length != 0)
                    {
                        string result = null;
                        // ONLINE defaults to false: it is true only when present with a value
                        // other than "false" in any case.
                        if (!vPlayerCommandsCaseInsensitive.ContainsKey("ONLINE") || (vPlayerCommandsCaseInsensitive.ContainsKey("ONLINE") && vPlayerCommandsCaseInsensitive["ONLINE"].ToUpper() == "FALSE")) //Default is offline.
                        {
                            result = VLCController.Instance.PlaybackVideoOnVLC(vPlayerCommandsCaseInsensitive["VIDEOLOCATION"], false);
                        }
                        else
                        {
                            result = VLCController.Instance.PlaybackVideoOnVLC(vPlayerCommandsCaseInsensitive["VIDEOLOCATION"],true);
                        }
                        // The player returns null on success, or an error text that becomes the
                        // body of the 400.
                        if (result == null)
                        {
                            return Util.WebResponse.CreateOKResponse();
                        }
                        else
                        {
                            return Util.WebResponse.CreateBadRequestResponse(result);
                        }
                    }
                    else if (vPlayerCommandsCaseInsensitive.ContainsKey("SYSTEMLATENCY"))
                    {
                        int result = 0;
                        if (Int32.TryParse(vPlayerCommandsCaseInsensitive["SYSTEMLATENCY"], out result))
                        {
                            // Accepted values are 100..500 in steps of 50. For example, 250 is
                            // stored, 275 fails the step check and 550 fails the range check.
                            if (result < 100 || result > 500)
                            {
                                Trace.WriteLine("ProcessRequest Error 867: System Latency is out of reange.");
                                return Util.WebResponse.CreateBadRequestResponse("System Latency is out of range.");
                            }
                            if (result % 50 != 0)
                            {
                                Trace.WriteLine("ProcessRequest Error 873: System Latency is not a multiple of 50.");
                                return Util.WebResponse.CreateBadRequestResponse("System latency is not a multiple of 50");
                            }
                            VLCController.Instance.SystemLatency = result;
                            return Util.WebResponse.CreateOKResponse();
                        }
                        else
                        {
                            Trace.WriteLine("ProcessRequest Error 869: Unable to parse system latency.");
                            return Util.WebResponse.CreateBadRequestResponse("Unable to parse system latency.");
                        }
                    }
                    Trace.WriteLine("ProcessRequest Error 852: Unknown command in body.");
                    return Util.WebResponse.CreateBadRequestResponse("Unknown command in body");
                }
                else if (tokens[0].StartsWith("LICENSE"))
                {
                    //PERFORM LIC OPERATION
                    if (request.Content.Length == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error: Body Length is zero.");
                        return Util.WebResponse.CreateBadRequestResponse("Body length is zero.");
                    }
                    Dictionary<string, string> licCommands = JSONUtils.GetCommandDictionary(System.Uri.UnescapeDataString(request.ContentInStr));
                    Dictionary<string, string> licCommandsCaseInsensitif = licCommands == null ? null : new Dictionary<string, string>(licCommands, StringComparer.OrdinalIgnoreCase);

                    // With at most two entries and both keys required, the body must hold exactly
                    // KEYID and KEY, in any key case.
                    if (licCommandsCaseInsensitif == null || licCommandsCaseInsensitif.Count == 0 || licCommandsCaseInsensitif.Count > 2)
                    {
                        Trace.WriteLine("ProcessRequest Error 926: Body cannot be parsed.");
                        return Util.WebResponse.CreateBadRequestResponse("Body cannot be parsed.");
                    }
                    if (!licCommandsCaseInsensitif.ContainsKey("KEYID") || !licCommandsCaseInsensitif.ContainsKey("KEY"))
                    {
                        Trace.WriteLine("ProcessRequest Error 932: KEY or KeyID is missing");
                        return Util.WebResponse.CreateBadRequestResponse("KEY or KeyID is missing.");
                    }
                    // A true result from activation gives a 200; anything else gives a 400
                    // "Invalid License".
                    if (LicenseChecker.ActivateLicense(licCommandsCaseInsensitif["KEYID"], licCommandsCaseInsensitif["KEY"]))
                    {
                        return Util.WebResponse.CreateOKResponse();
                    }
                    else
                    {
                        return Util.WebResponse.CreateBadRequestResponse("Invalid License");
                    }

                }
                else if (tokens[0].StartsWith("FUNCTIONS"))
                {
                    //PERFORM FUNCTIONS OPERATION
                    if (request.ContentInStr.Length == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error 1011: Body Length is zero.");
                        return Util.WebResponse.CreateBadRequestResponse("Body length is zero.");
                    }
                    Dictionary<string, string> functionsCommands = JSONUtils.GetCommandDictionary(System.Uri.UnescapeDataString(request.ContentInStr.ToUpper()));
                    if (functionsCommands == null || functionsCommands.Count == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error 1019: Body cannot be parsed.");
                        return Util.WebResponse.CreateBadRequestResponse("Body cannot be parsed.");
                    }
                    // Every branch returns, so only the first entry of the body is ever examined.
                    foreach (KeyValuePair<string, string> c in functionsCommands)
                    {
                        if (c.Key == "EXIT")
                        {
                            if (c.Value == "NORMAL")
                            {
                                // Closing is flagged before the main window close is queued on the
                                // UI thread; the 200 is sent before the window actually closes.
                                GlobalFlags.Closing = true;
                                Application.Current.Dispatcher.BeginInvoke((Action)delegate {
                                    Application.Current.MainWindow.Close();
                                });
                                return Util.WebResponse.CreateOKResponse();
                            }
                            else if (c.Value == "FORCE")
                            {                              
                                // Environment.Exit ends the process at once, so the following
                                // return is never reached and the client gets no response.
                                Environment.Exit(0);
                                return Util.WebResponse.CreateOKResponse();
                            }
                            else
                            {
                                return Util.WebResponse.CreateBadRequestResponse("Unknown Value for exit.");
                            }
                        }
                        else
                        {
                            return Util.WebResponse.CreateBadRequestResponse("Unknown Function Requested.");
                        }
                    }


                }
                else
                {
                    return Util.WebResponse.CreateBadRequestResponse("Unknown resource requested.");
                }

            }
            // Reached by any method other than GET, OPTIONS or PUT.
            return Util.WebResponse.CreateBadRequestResponse("Unknown.");
        }

        /// <summary>
        /// Plain-text protocol for paths of the form /V2[/id[/STATUS[/CONNECT|DISCONNECT]] or
        /// /VOLUME[/n]]. The id is a device UniqueID or MASTER. Status codes come from the
        /// connectionStatusCode helpers. Sub-commands are matched case-insensitively, unlike the
        /// main routes, and a third segment other than STATUS or VOLUME gets a 400.
        /// </summary>
        private Util.WebResponse processRequestV2(Util.WebRequest request)
        {
            string[] tokens = request.RequestURI.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

            //Query status of all devices and master
            if(tokens.Length == 1)
            {
                // With no id, one line per device is returned: "<UniqueID> <code> <volume>
                // <name>". A "MASTER <code> <volume>" line comes first when the master panel is
                // shown.
                StringWriter responseStringWriter = new StringWriter();

                if(DeviceController.Instance.ShowMasterPanel)
                {
                    responseStringWriter.WriteLine("MASTER " + connectionStatusCodeForMaster() + " " + DeviceController.Instance.MasterVolume + "  Master");
                }
                foreach(AirplayDevice d in DeviceController.Instance.Devices)
                {
                    responseStringWriter.WriteLine(d.UniqueID + " " + connectionStatusCodeForDevice(d) + " " + d.Volume + " " + d.Name);
                }


                return Util.WebResponse.CreateOKResponse("text/plain", responseStringWriter.ToString());
            }
            //The second token may be the Master to perform Master tasks.
            string deviceToken = tokens[1];
            bool isMaster = false;
            // MASTER in any case selects the master, but only while the master panel is shown;
            // otherwise a 400 is returned.
            if (deviceToken.ToUpper() == "MASTER")
            {
                if (!DeviceController.Instance.ShowMasterPanel)
                {
                    return Util.WebResponse.CreateBadRequestResponse("Master control is disabled");
                }

                isMaster = true;
            }

            // Looked up even for MASTER; a missing device is an error only when the master was not
            // selected.
            AirplayDevice selectedDevice = DeviceController.Instance.DeviceForUniqueID(deviceToken);
            if (selectedDevice == null && !isMaster)
            {
                return Util.WebResponse.CreateBadRequestResponse("Receiver not found");
            }

            //Returns status code and volume.
            if (tokens.Length == 2)
            {

                if (isMaster)
                {
                    // /V2/<id> returns "<code> <volume>", for example "100 40" for a connected
                    // device at volume 40.
                    return Util.WebResponse.CreateOKResponse("text/plain", "" + connectionStatusCodeForMaster() + " " + DeviceController.Instance.MasterVolume);
                }
                return Util.WebResponse.CreateOKResponse("text/plain", "" + connectionStatusCodeForDevice(selectedDevice) + " " + selectedDevice.Volume);
            }
            else if (tokens[2].ToUpper() == "STATUS")
            {
                //Query status of device
                if (tokens.Length == 3)
                {
                    if (isMaster)
                    {
                        return Util.WebResponse.CreateOKResponse("text/plain", "" + connectionStatusCodeForMaster());

                    }
                    return Util.WebResponse.CreateOKResponse("text/plain", "" + connectionStatusCodeForDevice(selectedDevice));

                }
                else if (tokens[3].ToUpper() == "CONNECT")
                {
                    if (isMaster)
                    {
                        // CONNECT on the master only queues ConnectAll when the controller is
                        // fully Disconnected. Every state returns the current master code at once.
                        if (DeviceController.Instance.Status == DeviceControllerStatusEnum.Disconnected)
                        {
                            Application.Current.Dispatcher.BeginInvoke((Action)delegate {

                                DeviceController.Instance.ConnectAll(true);
                            });
                        }
                        return Util.WebResponse.CreateOKResponse("text/plain", "" + connectionStatusCodeForMaster());

                    }
                    // The device is marked remote-controlled and its toggle is queued only from
                    // Disconnected, and hidden devices are not toggled. The code in the reply is
                    // read right after queuing, so it can still show the old state.
                    if (selectedDevice.Status == AirplayDevice.DeviceStatus.Disconnected)
                    {
                        selectedDevice.RemoteControlled = true;
                        if (!selectedDevice.IsHidden)
                        {
                            Application.Current.Dispatcher.BeginInvoke((Action)delegate {
                                selectedDevice.ConnectToggleCommand.Execute(null);
                            });
                        }

                    }
                    return Util.WebResponse.CreateOKResponse("text/plain", "" + connectionStatusCodeForDevice(selectedDevice));

                }
                else if (tokens[3].ToUpper() == "DISCONNECT")
                {

                    if (isMaster)
                    {
                        // DISCONNECT on the master queues DisconnectAll only from the Connected
                        // state.
                        if (DeviceController.Instance.Status == DeviceControllerStatusEnum.Connected)
                        {
                            Application.Current.Dispatcher.BeginInvoke((Action)delegate {
                                DeviceController.Instance.DisconnectAll();
                            });

                        }
                        return Util.WebResponse.CreateOKResponse("text/plain", "" + connectionStatusCodeForMaster());

                    }

                    // Connected and Connecting devices are toggled off; devices in other states
                    // are left alone, and the reply carries their current code.
                    if (selectedDevice.Status == AirplayDevice.DeviceStatus.Connected || selectedDevice.Status == AirplayDevice.DeviceStatus.Connecting)
                    {
                        Application.Current.Dispatcher.BeginInvoke((Action)delegate {

                            selectedDevice.ConnectToggleCommand.Execute(null);
                        });
                    }
                    return Util.WebResponse.CreateOKResponse("text/plain", "" + connectionStatusCodeForDevice(selectedDevice));


                }
                else
                {
                    return Util.WebResponse.CreateBadRequestResponse("Unknown status requested. Only Connect and Disconnect are known.");
                }


            }
            else if (tokens[2].ToUpper() == "VOLUME")
            {
                if (tokens.Length == 3)
                {
                    if (isMaster)
                    {

                        return Util.WebResponse.CreateOKResponse("text/plain", "" + DeviceController.Instance.MasterVolume);

                    }

                    return Util.WebResponse.CreateOKResponse("text/plain", "" + selectedDevice.Volume);

                }
                else
                {
                    try
                    {
                        // Int32.Parse throws on text or overflow, and the catch turns that, or any
                        // error from the volume setter, into a 400 with the exception message.
                        // "/V2/abc/VOLUME/40" sets 40 and replies with the value read back from
                        // the property.
                        int templevel = Int32.Parse(tokens[3]);
                        if (isMaster)
                        {
                            DeviceController.Instance.MasterVolume = templevel;
                            return Util.WebResponse.CreateOKResponse("text/plain", "" + DeviceController.Instance.MasterVolume);
                        }

                        selectedDevice.Volume = templevel;
                        return Util.WebResponse.CreateOKResponse("text/plain", "" + selectedDevice.Volume);
                    }
                    catch (Exception excp)
                    {
                        return Util.WebResponse.CreateBadRequestResponse("Invalid volume value. " + excp.Message);

                    }

                }

            }
            else
            {
                //Only Status and Volume are supported.
                return Util.WebResponse.CreateBadRequestResponse("Invalid Token 3, expecting status or volume");
            }


        }


        /// <summary>
        /// Compares the client's Base64 token with the Base64 encoding of a fixed user name, a
        /// colon and RemotePassword, which is the Basic credential form "user:password". The
        /// comparison looks at every expected byte regardless of where a mismatch occurs, so the
        /// time taken does not depend on how many leading characters match. It is exact and
        /// case-sensitive on the encoded text.
        /// </summary>
        private bool isAuthenticationInfoValid(string authString)
        {
            string plainText = "MYRENRILIN:" + RemotePassword;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            string encodedText = Convert.ToBase64String(bytes);
            byte[] expected = System.Text.Encoding.UTF8.GetBytes(encodedText);
            byte[] actual = System.Text.Encoding.UTF8.GetBytes(authString);
            // A length mismatch alone makes diff nonzero: 20 expected bytes against 16 supplied
            // gives 20 ^ 16 = 4. Missing supplied bytes are compared against 0, so a shorter token
            // never indexes past its end.
            int diff = expected.Length ^ actual.Length;
            for (int i = 0; i < expected.Length; i++)
            {
                diff |= expected[i] ^ (i < actual.Length ? actual[i] : 0);
            }
            if (diff == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //Maps the status of a device to the remote status code
        private int connectionStatusCodeForDevice(AirplayDevice device)
        {
            if (device.Status == AirplayDevice.DeviceStatus.Connected)
            {
                if(device.SubState == AirplayDevice.ConnectedSubState.Standby)
                {
                    return 200;
                }
                return 100;
            }
            else if(device.Status == AirplayDevice.DeviceStatus.Connecting)
            {
                return 10;
            }
            else if(device.Status == AirplayDevice.DeviceStatus.Disconnecting)
            {
                return 400;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Same codes as for a device, but without the 200 standby case; any controller state other
        /// than the three listed maps to 0.
        /// </summary>
        private int connectionStatusCodeForMaster()
        {
            if (DeviceController.Instance.Status == DeviceControllerStatusEnum.Connected)
            {
                return 100;
            }
            else if (DeviceController.Instance.Status == DeviceControllerStatusEnum.Connecting)
            {
                return 10;
            }
            else if (DeviceController.Instance.Status == DeviceControllerStatusEnum.Disconnecting)
            {
                return 400;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Passed to TcpListener.Start as the backlog of pending connections.
        /// </summary>
        private int maxNumOfActiveConnections = 10;

        /// <summary>
        /// Private so that instances come only from CreateInstance. The constructor only queues a
        /// reset, so it returns before the listener is bound, and start failures are reported by
        /// StartServer rather than thrown from here.
        /// </summary>
        private HTTPRemote()
        {
            try
            {
                this.Reset();
            }
            catch (Exception ex)
            {
                Trace.TraceError("A problem in resetting remote server: " + ex);
            }
        }

        /// <summary>
        /// True once CreateInstance has run and until Dispose clears the reference.
        /// </summary>
        public static bool IsInstanceAlive() { if (instance != null) { return true; } return false; }

        public static HTTPRemote Instance { get { return instance; } }

        /// <summary>
        /// Each call constructs a fresh instance, which queues its own reset, and overwrites the
        /// stored reference.
        /// </summary>
        public static HTTPRemote CreateInstance()
        {
            instance = new HTTPRemote();
            return instance;
        }

        /// <summary>
        /// Stops the server on the calling thread, including the join of the accept thread, and
        /// then clears the singleton. If StopServer throws, the reference is kept.
        /// </summary>
        public static void Dispose()
        {
            if (instance != null)
            {
                try
                {
                    instance.StopServer();
                    instance = null;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("HTTPRemote 1520: " + ex.Message);
                }
            }
        }
    }
}
