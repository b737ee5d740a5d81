/*
 * Models one AirPlay receiver and streams audio to it. connectToggle starts a background session
 * thread (run). That thread resolves the receiver, pair-verifies when needed, and goes through
 * RTSP OPTIONS, ANNOUNCE, SETUP and RECORD before registering with AudioSource. SendAudio wraps
 * each PCM packet as an uncompressed ALAC frame in RTP, encrypts it with AES when asked, sends it
 * over UDP and keeps it for resend requests, while two listener threads answer the receiver's
 * resend and timing requests. Status, connected and stopRequested are shared between callers and
 * the session thread under toggleLock, and packet state is guarded by sendLock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Renrilin.Utilities;

namespace Renrilin
{
    /// <summary>
    /// One AirPlay receiver: found by Bonjour under a service name "ID@Name", or typed in by the
    /// user as a custom receiver (IsManual) with its address and port.
    /// </summary>
    class AirplayDevice : INotifyPropertyChanged, IDeviceVerificationHelper
    {
        /// <summary>
        /// Status goes Disconnected, Connecting, Connected, and Disconnecting on a stop; run sets
        /// Connecting before each reconnect try and Disconnected when its loop ends.
        /// </summary>
        public enum DeviceStatus { Disconnected, Connecting, Connected, Disconnecting }
        /// <summary>
        /// Streaming starts with the first audio packet after a pause; the session loop returns to
        /// Standby after 2 seconds without audio.
        /// </summary>
        public enum ConnectedSubState { Standby, Streaming }

        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged(string propertyName)
        {
            // Copying the handler to a local keeps a subscriber removed on another thread between
            // the check and the call from causing a NullReferenceException.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A receiver found by Bonjour, e.g. "C3BF447EABE6@Open".
        /// </summary>
        public AirplayDevice(string serviceName)
        {
            fullName = serviceName;
            // Settings are looked up by the full service name, so a receiver keeps its volume and
            // flags only while its name stays the same.
            applySavedSettings();
        }

        /// <summary>
        /// A custom receiver from its saved settings. digestAuth is the type the user chose; the
        /// connection answers a receiver's 401 with Digest authentication either way, and only what
        /// a receiver announces on Bonjour marks it open source.
        /// </summary>
        public AirplayDevice(string fullName, IPAddress ipAddress, ushort port, bool encryption, bool digestAuth, bool isAppleTV4OrAbove)
        {
            this.fullName = fullName;
            IsManual = true;
            IPAddress = ipAddress;
            Port = port;
            Encryption = encryption;
            IsAppleTV4OrAbove = isAppleTV4OrAbove;
            // Applied last; the settings touch volume, flags, delay and credentials, not the
            // address, port or encryption set above.
            applySavedSettings();
        }

        void applySavedSettings()
        {
            // Null means nothing was saved for this name, and the defaults stand: volume 50, flags
            // off, no password.
            DeviceSettings saved = DeviceSettingsManager.GetSettings(fullName);
            if (saved == null)
                return;
            volume = saved.Volume;
            autoConnect = saved.AutoConnect;
            isHidden = saved.IsHidden;
            DSPDelay = saved.DSPDelay;
            DeviceVerificationKey = saved.DeviceVerificationKey;
            // A stored password counts as one the user chose to save, so SavePassword is turned on
            // with it.
            if (saved.Password != null)
            {
                Password = saved.Password;
                SavePassword = true;
            }
        }

        /// <summary>
        /// A service name is valid when it has an ID before '@' and a name after it.
        /// </summary>
        public static bool isNameValid(string serviceName)
        {
            if (serviceName == null)
                return false;
            int at = serviceName.IndexOf('@');
            // at > 0 requires a nonempty ID and at < Length - 1 a nonempty name: "A@B" passes,
            // "@B" and "A@" fail.
            return at > 0 && at < serviceName.Length - 1;
        }

        string fullName;
        public string FullName
        {
            get { return fullName; }
            set
            {
                fullName = value;
                NotifyPropertyChanged("FullName");
                // Name is derived from fullName, so its bindings are told as well.
                NotifyPropertyChanged("Name");
            }
        }

        public string Name
        {
            // Only the first '@' splits, and without one IndexOf gives -1 and Name is the whole
            // string; "C3BF447EABE6@Open" gives "Open".
            get { return fullName.Substring(fullName.IndexOf('@') + 1); }
        }

        public string UniqueID
        {
            // Splitting into at most two parts keeps the text before the first '@'; with no '@'
            // the whole name comes back.
            get { return fullName.Split(new[] { '@' }, 2)[0]; }
        }

        public bool IsManual { get; private set; }
        public IPAddress IPAddress { get; private set; }
        public ushort Port { get; private set; }
        public bool Encryption { get; private set; }
        /// <summary>
        /// Set by session from the Bonjour TXT record "am"; it stays false for custom receivers and
        /// is read by IsOpenSource.
        /// </summary>
        bool openSource;
        public bool IsAppleTV4OrAbove { get; private set; }

        /// <summary>
        /// How many Bonjour announcements refer to this receiver.
        /// </summary>
        public int References { get; set; }
        /// <summary>
        /// InterfaceIndex, ServiceType and Domain are used with FullName to resolve a Bonjour
        /// receiver again at each session start.
        /// </summary>
        public int InterfaceIndex { get; set; }
        public string ServiceType { get; set; }
        public string Domain { get; set; }

        public int DSPDelay { get; set; }
        /// <summary>
        /// Handed to the RTSP client at session start, and replaced when the user types one after a
        /// 401.
        /// </summary>
        public string Password { get; set; }
        public bool SavePassword { get; set; }
        /// <summary>
        /// Loaded from saved settings, filled by pairing when null, and cleared when verification
        /// fails.
        /// </summary>
        public string DeviceVerificationKey { get; set; }

        bool autoConnect;
        public bool AutoConnect
        {
            get { return autoConnect; }
            set { autoConnect = value; NotifyPropertyChanged("AutoConnect"); }
        }

        bool isHidden;
        public bool IsHidden
        {
            get { return isHidden; }
            set { isHidden = value; NotifyPropertyChanged("IsHidden"); }
        }

        int volume = 50;
        /// <summary>
        /// 0 to 100; values outside are ignored, as for the master volume. A connected receiver
        /// is told at once.
        /// </summary>
        public int Volume
        {
            get { return volume; }
            set
            {
                // An out-of-range value returns before any notice: 101 leaves the volume as it
                // was.
                if (value > 100 || value < 0)
                    return;
                volume = value;
                NotifyPropertyChanged("Volume");
                // UpdateVolume queues the request on the thread pool, so the setter does not wait
                // on the network.
                if (Status == DeviceStatus.Connected)
                    UpdateVolume();
            }
        }

        // The connection: an RTSP session, and the audio over RTP.
        /// <summary>
        /// The RSA modulus (exponent 65537) with which classic AirPlay receivers unwrap the AES key.
        /// </summary>
        const string RsaModulus = "59dE8qLieItsH1WgjrcFRKj6eUWqi+bGLOX1HL3U3GhC/j0Qg90u3sG/1CUtwC5vOYvfDmFI6oSFXi5ELabWJmT2dKHzBJKa3k9ok+8t9ucRqMd6DZHJ2YCCLlDRKSKv6kDqnw4UwPdpOMXziC/AMj3Z/lUVX1G7WSHCAWKf1zNS1eLvqr+boEjXuBOitnZ/bDzPHrTOZz0Dew0uowxf/+sG+NCK3eQJVxqcaJ/vEHKIVd2M+5qL71yJQ+87X6oV3eaYvt3zWZYD6z5vYTcrtij2VZ9Zmni/UAaHqn9JdsBWLUEpVviYnhimNVvYFZeCXg/IdTQ+x4IRdiXNv5hEew==";

        DeviceStatus status;
        public DeviceStatus Status
        {
            get { return status; }
            private set
            {
                status = value;
                log(value.ToString());
                NotifyPropertyChanged("Status");
            }
        }

        ConnectedSubState subState;
        public ConnectedSubState SubState
        {
            get { return subState; }
            private set
            {
                // Returning on an equal value keeps closeSession's repeated Standby from raising
                // events.
                if (subState == value)
                    return;
                subState = value;
                NotifyPropertyChanged("SubState");
            }
        }

        public bool AllowReconnect { get; set; }
        /// <summary>
        /// When set, a 401 to OPTIONS does not open the password prompt.
        /// </summary>
        public bool RemoteControlled { get; set; }
        /// <summary>
        /// Random per receiver; sent as Active-Remote so that DACP calls find the receiver again.
        /// </summary>
        public uint ActiveRemote { get; private set; } = randomUInt();
        /// <summary>
        /// True from the first packet after a pause until BufferSize milliseconds have passed, with
        /// the percentage updated by the session loop.
        /// </summary>
        public bool Bufferring { get; private set; }
        public int BufferringPercent { get; private set; }
        public LogQueue LogQ { get; private set; } = new LogQueue();

        object toggleLock = new object();
        object sendLock = new object();
        /// <summary>
        /// Written by the toggling thread and read by the session thread outside the lock in run's
        /// catch.
        /// </summary>
        volatile bool stopRequested;
        /// <summary>
        /// True once RECORD succeeded in the current try; run resets it per try and uses it to
        /// allow reconnects, and closeSession to decide on TEARDOWN.
        /// </summary>
        bool connected;
        /// <summary>
        /// Set on a stop, which ends both the session loop's 250 ms waits and run's 2-second pause
        /// early; reset at each connect.
        /// </summary>
        ManualResetEvent wake = new ManualResetEvent(false);
        Thread sessionThread;
        RTSPClient rtsp;
        string sessionUrl;
        UdpClient audioSocket, controlSocket, timingSocket;
        IPEndPoint audioEndPoint, controlEndPoint;
        Aes aes;
        byte[] aesKey, aesIV;
        /// <summary>
        /// The packets sent last, by sequence number modulo the length, for the receiver's resend requests.
        /// </summary>
        byte[][] sentPackets = new byte[1024][];
        /// <summary>
        /// 65536 is a multiple of 1024, so consecutive sequence numbers keep mapping to consecutive
        /// slots of sentPackets across the 16-bit wrap.
        /// </summary>
        ushort seqNum;
        /// <summary>
        /// rtpTime counts audio frames at 44100 Hz, latency is in frames, and framesSinceSync
        /// counts frames since the last sync packet.
        /// </summary>
        uint rtpTime, ssrc, latency, framesSinceSync;
        DateTime lastAudio, streamStart;

        RelayCommand connectToggleCommand;
        public RelayCommand ConnectToggleCommand
        {
            // Created on first use; it can always execute.
            get { return connectToggleCommand ?? (connectToggleCommand = new RelayCommand(param => connectToggle(), param => true)); }
        }

        /// <summary>
        /// Connects on a thread of its own from Disconnected; stops a connecting or connected session.
        /// </summary>
        void connectToggle()
        {
            // The lock makes the status check and change atomic against run's reconnect decision
            // and session's switch to Connected.
            lock (toggleLock)
            {
                if (status == DeviceStatus.Disconnected)
                {
                    // Clearing the stop flag and wake before the thread starts keeps a stop from
                    // the last session from ending this one at once.
                    stopRequested = false;
                    wake.Reset();
                    Status = DeviceStatus.Connecting;
                    sessionThread = new Thread(run) { IsBackground = true, Name = "Device " + Name };
                    // The session thread can show an InputBox for the password, and those dialogs
                    // need a single-threaded apartment.
                    sessionThread.SetApartmentState(ApartmentState.STA);
                    sessionThread.Start();
                }
                else if (status == DeviceStatus.Connecting || status == DeviceStatus.Connected)
                {
                    // The flag is set before wake, so the woken session loop and run both see the
                    // stop.
                    stopRequested = true;
                    Status = DeviceStatus.Disconnecting;
                    wake.Set();
                    // Before Connected the session thread may be inside an RTSP request rather
                    // than waiting on wake, so the client is disposed here as well.
                    if (!connected && rtsp != null)
                        rtsp.Dispose();
                }
            }
        }

        /// <summary>
        /// One session, and up to three new ones when a connected session drops and AllowReconnect is set.
        /// </summary>
        void run()
        {
            // retry counts failed tries since the last connected session; the break test below
            // reads it.
            for (int retry = 0; ; retry++)
            {
                connected = false;
                try
                {
                    session();
                }
                catch (Exception e)
                {
                    // Errors after a stop come from the teardown and are not logged or signalled.
                    if (!stopRequested)
                    {
                        log("Error: " + e.Message);
                        SignalSender.SendSignalAsync("ErrDevSession_" + e.Message);
                    }
                }
                closeSession();
                // A session that reached Connected resets the count, so each drop after playing
                // gets a fresh set of tries.
                if (connected)
                    retry = 0;
                lock (toggleLock)
                {
                    // A first try that never connects ends at once. After a drop, tries 1, 2 and 3
                    // follow; if all fail, retry reaches 3 and the loop ends.
                    if (stopRequested || !AllowReconnect || (!connected && retry == 0) || retry == 3)
                        break;
                    Status = DeviceStatus.Connecting;
                }
                // Two seconds between tries, cut short when a stop sets wake.
                wake.WaitOne(2000);
            }
            Status = DeviceStatus.Disconnected;
        }

        void session()
        {
            IPAddress address = IPAddress;
            int port = Port;
            bool encrypt = Encryption;
            // Custom receivers use their stored address; Bonjour ones are resolved again at every
            // session, waiting up to 5000 ms.
            if (!IsManual)
            {
                var service = new Mono.Zeroconf.BrowseService(FullName, ServiceType, Domain, InterfaceIndex);
                if (!service.Resolve(5000))
                    throw new Exception("Bonjour could not resolve the receiver");
                address = service.HostAddress;
                port = service.Port;
                // A missing key counts as empty; any '1' in "et" turns encryption on, so "0,1"
                // does.
                encrypt = (service.TxtRecord["et"] ?? "").Contains("1");
                openSource = (service.TxtRecord["am"] ?? "").IndexOf("Shairport", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            log("Connecting to " + address + ":" + port + (encrypt ? ", encrypted" : ""));
            rtsp = new RTSPClient(address, port) { Password = Password };
            // Client-Instance is 8 random bytes as 16 hex digits, set once per session.
            rtsp.CommonHeaders = "Client-Instance: " + BitConverter.ToString(randomBytes(8)).Replace("-", "") + "\r\n";
            if (DACPServer.DacpID != null)
                rtsp.CommonHeaders += "DACP-ID: " + DACPServer.DacpID + "\r\nActive-Remote: " + ActiveRemote + "\r\n";
            if (IsAppleTV4OrAbove)
            {
                // Pairing runs only when no key is kept; afterwards each session only verifies
                // with the kept key.
                if (DeviceVerificationKey == null)
                    DeviceVerificationKey = DeviceVerificationHandler.Pair(Environment.MachineName, this);
                try
                {
                    DeviceVerificationHandler.Verify(DeviceVerificationKey, this);
                }
                catch (Exception)
                {
                    // The receiver no longer knows this pairing: the next connect pairs again with a PIN.
                    DeviceVerificationKey = null;
                    // Rethrown so run logs the failure and the session ends.
                    throw;
                }
                log("Pair-verify done");
            }
            RTSPResponse options = rtsp.Request("OPTIONS", "*");
            // The prompt is shown once; an empty or cancelled answer leaves the 401, which check
            // turns into an exception.
            if (options.StatusCode == 401 && !RemoteControlled)
            {
                string typed = askPassword();
                if (!string.IsNullOrEmpty(typed))
                {
                    Password = rtsp.Password = typed;
                    options = rtsp.Request("OPTIONS", "*");
                }
            }
            check(options);

            // The local address of the RTSP connection names the session URL and the SDP origin.
            string local = rtsp.LocalAddress.ToString();
            uint id = randomUInt();
            sessionUrl = "rtsp://" + local + "/" + id;
            // The fmtp line announces AudioSource.FramesPerPacket frames per packet, 16-bit
            // samples, 2 channels and 44100 Hz, matching what SendAudio builds.
            string sdp = "v=0\r\no=iTunes " + id + " 0 IN IP4 " + local + "\r\ns=iTunes\r\nc=IN IP4 " + address + "\r\nt=0 0\r\n"
                + "m=audio 0 RTP/AVP 96\r\na=rtpmap:96 AppleLossless\r\na=fmtp:96 " + AudioSource.FramesPerPacket + " 0 16 40 10 14 2 255 0 0 44100\r\n";
            // A null key marks the stream as unencrypted for SendAudio.
            aesKey = null;
            if (encrypt)
            {
                aesKey = randomBytes(16);
                aesIV = randomBytes(16);
                aes = Aes.Create();
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(RsaModulus), Exponent = new byte[] { 1, 0, 1 } });
                    // The true argument selects OAEP padding; the '=' padding is stripped from
                    // both Base64 values.
                    sdp += "a=rsaaeskey:" + Convert.ToBase64String(rsa.Encrypt(aesKey, true)).TrimEnd('=') + "\r\na=aesiv:" + Convert.ToBase64String(aesIV).TrimEnd('=') + "\r\n";
                }
            }
            check(rtsp.Request("ANNOUNCE", sessionUrl, "", Encoding.ASCII.GetBytes(sdp), "application/sdp"));

            // Port 0 lets the system pick free ports, which SETUP then announces.
            audioSocket = new UdpClient(0);
            controlSocket = new UdpClient(0);
            timingSocket = new UdpClient(0);
            // The listeners start before SETUP so requests that arrive right after it are
            // answered.
            receive(controlSocket, resend);
            receive(timingSocket, answerTiming);
            RTSPResponse setup = check(rtsp.Request("SETUP", sessionUrl, "Transport: RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port="
                + ((IPEndPoint)controlSocket.Client.LocalEndPoint).Port + ";timing_port=" + ((IPEndPoint)timingSocket.Client.LocalEndPoint).Port + "\r\n"));
            string transport = setup.Headers["Transport"];
            // A Transport header without server_port leaves an empty group, and int.Parse then
            // throws, failing the session.
            audioEndPoint = new IPEndPoint(address, int.Parse(Regex.Match(transport, "server_port=(\\d+)").Groups[1].Value));
            controlEndPoint = new IPEndPoint(address, int.Parse(Regex.Match(transport, "control_port=(\\d+)").Groups[1].Value));
            // Only the session ID before the first ';' is kept and sent with every later request.
            rtsp.CommonHeaders += "Session: " + setup.Headers["Session"].Split(';')[0] + "\r\n";

            // Sequence number, RTP time and SSRC all start at random values.
            seqNum = (ushort)randomUInt();
            rtpTime = randomUInt();
            ssrc = randomUInt();
            // BufferSize is taken as milliseconds, as in the buffering percentage: 2000 ms gives
            // 88200 frames.
            latency = AudioSource.Instance.BufferSize * 44100 / 1000;
            check(rtsp.Request("RECORD", sessionUrl, "Range: npt=0-\r\nRTP-Info: seq=" + seqNum + ";rtptime=" + rtpTime + "\r\n"));
            // If a stop arrived during the handshake, session returns without Connected and run
            // closes it.
            lock (toggleLock)
            {
                if (stopRequested)
                    return;
                connected = true;
                Status = DeviceStatus.Connected;
            }
            // A password the client had to ask for is kept for saving.
            if (rtsp.PasswordAsked)
                SavePassword = true;
            sendVolume();
            AudioSource.Instance.RegisterDevice(this);

            // Polls every 250 ms until a stop sets wake.
            while (!wake.WaitOne(250))
            {
                if (rtsp.IsClosed)
                    throw new IOException("The receiver closed the connection");
                // After 2 seconds without audio, FLUSH names the next sequence number and RTP
                // time, and the next packet resumes with a sync.
                if (subState == ConnectedSubState.Streaming && (DateTime.UtcNow - lastAudio).TotalMilliseconds > 2000)
                {
                    SubState = ConnectedSubState.Standby;
                    setBufferring(false, 0);
                    check(rtsp.Request("FLUSH", sessionUrl, "RTP-Info: seq=" + seqNum + ";rtptime=" + rtpTime + "\r\n"));
                }
                if (Bufferring)
                {
                    // For example a BufferSize of 2000 and 500 ms since the stream started give
                    // 25; Max(1, ...) keeps a zero size from dividing by zero.
                    int percent = (int)Math.Min(100, (DateTime.UtcNow - streamStart).TotalMilliseconds * 100 / Math.Max(1, AudioSource.Instance.BufferSize));
                    setBufferring(percent < 100, percent);
                }
            }
        }

        RTSPResponse check(RTSPResponse response)
        {
            // The message tells a missing password from a refused one.
            if (response.StatusCode == 401)
                throw new Exception(Password == null ? "The receiver asks for a password" : "The receiver refused the password");
            if (response.StatusCode != 200)
                throw new Exception("The receiver answered " + response.StatusCode + " " + response.Reason);
            return response;
        }

        void closeSession()
        {
            // Unregisters only while the AudioSource instance is alive.
            if (AudioSource.IsInstanceAlive())
                AudioSource.Instance.UnRegisterDevice(this);
            if (rtsp != null)
            {
                try
                {
                    // TEARDOWN is sent only for a connected, open session; a failure is only
                    // traced, so disposing and closing the sockets still happen.
                    if (connected && !rtsp.IsClosed)
                        rtsp.Request("TEARDOWN", sessionUrl);
                }
                catch (Exception e)
                {
                    Trace.TraceError(Name + ": TEARDOWN failed: " + e.Message);
                }
                rtsp.Dispose();
            }
            // Closing the sockets makes the listener threads' Receive throw, which ends them.
            foreach (UdpClient socket in new[] { audioSocket, controlSocket, timingSocket })
                if (socket != null)
                    socket.Close();
            SubState = ConnectedSubState.Standby;
            setBufferring(false, 0);
        }

        /// <summary>
        /// Hands each datagram that arrives on the socket to handle, until the socket is closed.
        /// </summary>
        static void receive(UdpClient socket, Action<byte[], IPEndPoint> handle)
        {
            // One background thread per socket; its outer catch ends the thread on any other
            // exception, such as from a closed socket.
            new Thread(() =>
            {
                try
                {
                    IPEndPoint from = null;
                    while (true)
                    {
                        // ConnectionReset, which Windows raises on UDP after an unreachable reply,
                        // is ignored so listening goes on.
                        try { handle(socket.Receive(ref from), from); }
                        catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Answers a resend request (0x55: first sequence number, count) with the kept packets.
        /// </summary>
        void resend(byte[] request, IPEndPoint from)
        {
            // Masking with 0x7F ignores the top bit of the type byte; shorter requests are
            // dropped.
            if (request.Length < 8 || (request[1] & 0x7F) != 0x55)
                return;
            int first = request[4] << 8 | request[5], count = request[6] << 8 | request[7];
            Trace.WriteLine(Name + ": resend " + first + " +" + count);
            for (int i = 0; i < count; i++)
            {
                // The sequence wraps at 16 bits: first 65535 with count 2 asks for 65535 and 0.
                int seq = (first + i) & 0xFFFF;
                byte[] packet = sentPackets[seq % sentPackets.Length];
                // The slot may be empty or hold a packet 1024 numbers newer; either way it is
                // skipped.
                if (packet == null || (packet[2] << 8 | packet[3]) != seq)
                    continue;
                byte[] answer = new byte[4 + packet.Length];
                // The answer is a 4-byte header followed by the kept packet unchanged.
                answer[0] = 0x80;
                answer[1] = 0xD6;
                answer[3] = 1;
                Buffer.BlockCopy(packet, 0, answer, 4, packet.Length);
                controlSocket.Send(answer, answer.Length, from);
            }
        }

        /// <summary>
        /// Answers a timing request (0x52) with its send time and ours.
        /// </summary>
        void answerTiming(byte[] request, IPEndPoint from)
        {
            if (request.Length < 32 || (request[1] & 0x7F) != 0x52)
                return;
            byte[] answer = new byte[32];
            answer[0] = 0x80;
            answer[1] = 0xD3;
            answer[3] = 7;
            // The requester's send time at bytes 24..31 goes back to it at 8..15, and our receive
            // and send times, both taken now, follow at 16 and 24.
            Buffer.BlockCopy(request, 24, answer, 8, 8);
            put(answer, 16, ntpNow(), 8);
            put(answer, 24, ntpNow(), 8);
            timingSocket.Send(answer, answer.Length, from);
        }

        /// <summary>
        /// Tells the receiver which RTP time plays now: the next packet's, less the latency.
        /// </summary>
        void sendSync(bool first)
        {
            byte[] sync = new byte[20];
            // The first sync after a pause uses a different first byte from the periodic ones.
            sync[0] = (byte)(first ? 0x90 : 0x80);
            sync[1] = 0xD4;
            sync[3] = 7;
            // With rtpTime 100000 and latency 88200 the receiver plays 11800 now; uint arithmetic
            // wraps when latency is larger.
            put(sync, 4, rtpTime - latency, 4);
            put(sync, 8, ntpNow(), 8);
            put(sync, 16, rtpTime, 4);
            controlSocket.Send(sync, sync.Length, controlEndPoint);
            // Reset so SendAudio sends the next sync after another 44100 frames.
            framesSinceSync = 0;
        }

        /// <summary>
        /// Sends one packet of raw PCM (16-bit little-endian stereo) as an uncompressed ALAC frame.
        /// </summary>
        public void SendAudio(AudioData data)
        {
            // Audio arriving while not connected is dropped.
            if (status != DeviceStatus.Connected)
                return;
            bool resumed = subState != ConnectedSubState.Streaming;
            int frames = data.PacketMetadata.NumberOfFrames;
            try
            {
                lock (sendLock)
                {
                    // Syncs are sent on resuming and after each 44100 frames, about once a second.
                    if (resumed || framesSinceSync >= 44100)
                        sendSync(resumed);
                    bool partial = frames != AudioSource.FramesPerPacket;
                    // 23 header bits, 32 more for a partial count, 32 per stereo frame and 3 end
                    // bits, rounded up to bytes: 352 frames give 11290 bits, 1412 bytes, 1424 with
                    // the RTP header.
                    byte[] packet = new byte[12 + (23 + (partial ? 32 : 0) + frames * 32 + 3 + 7) / 8];
                    packet[0] = 0x80;
                    packet[1] = 0x60;
                    put(packet, 2, seqNum, 2);
                    put(packet, 4, rtpTime, 4);
                    put(packet, 8, ssrc, 4);
                    int bit = 12 * 8;
                    putBits(packet, ref bit, 1, 3);  // a channel pair
                    putBits(packet, ref bit, 0, 16); // element instance, unused
                    putBits(packet, ref bit, partial ? 1u : 0u, 1);
                    putBits(packet, ref bit, 1, 3);  // no shift, not compressed
                    if (partial)
                        putBits(packet, ref bit, (uint)frames, 32);
                    byte[] pcm = data.AudioPacketBytes;
                    // Each little-endian 16-bit sample is rebuilt and written most significant bit
                    // first, left and right alternating as in the input.
                    for (int i = 0; i < frames * 4; i += 2)
                        putBits(packet, ref bit, (uint)(pcm[i] | pcm[i + 1] << 8), 16);
                    putBits(packet, ref bit, 7, 3);  // end of frame
                    // Only whole 16-byte blocks after the RTP header are encrypted, 1408 of 1412
                    // bytes for example, leaving the tail clear; a new encryptor per packet starts
                    // each one from the same IV.
                    if (aesKey != null)
                        using (ICryptoTransform encryptor = aes.CreateEncryptor(aesKey, aesIV))
                            encryptor.TransformBlock(packet, 12, (packet.Length - 12) & ~15, packet, 12);
                    audioSocket.Send(packet, packet.Length, audioEndPoint);
                    // Stored after sending so resend can answer for it later.
                    sentPackets[seqNum % sentPackets.Length] = packet;
                    seqNum++;
                    rtpTime += (uint)frames;
                    framesSinceSync += (uint)frames;
                }
            }
            catch (Exception e)
            {
                // A failed send is only traced; lastAudio is not updated, so the silence timer
                // keeps running.
                Trace.TraceError(Name + ": audio not sent: " + e.Message);
                return;
            }
            lastAudio = DateTime.UtcNow;
            // The first packet after a pause starts the buffering count from now.
            if (resumed)
            {
                streamStart = lastAudio;
                SubState = ConnectedSubState.Streaming;
                setBufferring(true, 0);
                LicenseChecker.startTimer(this);
            }
        }

        static void putBits(byte[] buffer, ref int bit, uint value, int count)
        {
            while (count > 0)
            {
                // Bits fill from the most significant end: at bit 6 a 3-bit 5 (101) puts 10 in the
                // last two bits and 1 at the top of the next byte; |= relies on a zeroed buffer.
                int free = 8 - (bit & 7), take = Math.Min(free, count);
                buffer[bit >> 3] |= (byte)(((value >> (count - take)) & ((1u << take) - 1)) << (free - take));
                bit += take;
                count -= take;
            }
        }

        static void put(byte[] buffer, int offset, ulong value, int count)
        {
            // Writes big-endian, the lowest byte at the last position.
            for (int i = count - 1; i >= 0; i--, value >>= 8)
                buffer[offset + i] = (byte)value;
        }

        static ulong ntpNow()
        {
            // NTP time since 1900: whole seconds in the high 32 bits and the fraction scaled to
            // 2^32 in the low, so half a second gives 2^31.
            long ticks = DateTime.UtcNow.Ticks - new DateTime(1900, 1, 1).Ticks;
            return (ulong)(ticks / TimeSpan.TicksPerSecond) << 32 | (ulong)(ticks % TimeSpan.TicksPerSecond * 4294967296L / TimeSpan.TicksPerSecond);
        }

        static byte[] randomBytes(int count)
        {
            byte[] bytes = new byte[count];
            // Bytes come from the cryptographic random generator.
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return bytes;
        }

        static uint randomUInt()
        {
            return BitConverter.ToUInt32(randomBytes(4), 0);
        }

        void setBufferring(bool on, int percent)
        {
            // Notifies only on change, so the 250 ms polling does not flood bindings.
            if (Bufferring == on && BufferringPercent == percent)
                return;
            Bufferring = on;
            BufferringPercent = percent;
            NotifyPropertyChanged("Bufferring");
            NotifyPropertyChanged("BufferringPercent");
        }

        void log(string text)
        {
            // Kept in LogQ for display and also traced.
            LogQ.Add(text);
            Trace.WriteLine(FullName + ": " + text);
        }

        public bool IsOpenSource() { return openSource; }

        /// <summary>
        /// Sends Volume scaled by the master volume, as -30 to 0 dB (-144 for silence), off the caller's thread.
        /// </summary>
        public void UpdateVolume()
        {
            ThreadPool.QueueUserWorkItem(o => sendVolume());
        }

        void sendVolume()
        {
            // Integer scaling: Volume 50 with master 80 gives 40, which is -30 + 12 = -18 dB; 0
            // gives -144.
            int level = DeviceController.IsInstanceAlive() ? Volume * DeviceController.Instance.MasterVolume / 100 : Volume;
            double db = level == 0 ? -144 : -30 + 30.0 * level / 100;
            try
            {
                // The invariant culture keeps '.' as the decimal point.
                if (status == DeviceStatus.Connected)
                    check(rtsp.Request("SET_PARAMETER", sessionUrl, "", Encoding.ASCII.GetBytes("volume: " + db.ToString("0.000000", CultureInfo.InvariantCulture) + "\r\n"), "text/parameters"));
            }
            catch (Exception e)
            {
                log("Volume not set: " + e.Message);
            }
        }

        /// <summary>
        /// Keeps the RTSP connection alive.
        /// </summary>
        public void Ping()
        {
            try
            {
                // A failure is logged, never thrown, so callers need no handling.
                if (status == DeviceStatus.Connected)
                    check(rtsp.Request("OPTIONS", "*"));
            }
            catch (Exception e)
            {
                log("Ping failed: " + e.Message);
            }
        }

        public PostResponse Post(string path, byte[] content, int contentLength, string contentType)
        {
            RTSPResponse response = rtsp.Request("POST", "/" + path, "", content, contentType);
            // Any status other than 200 gives null.
            return response.StatusCode == 200 ? response : null;
        }

        public string UserInput()
        {
            // InputBox returns an empty string when cancelled.
            return Microsoft.VisualBasic.Interaction.InputBox("Type the PIN that " + Name + " shows.", "RenriLin", "");
        }

        /// <summary>
        /// The receiver's password as the user types it; empty when cancelled.
        /// </summary>
        string askPassword()
        {
            return Microsoft.VisualBasic.Interaction.InputBox(Name + " asks for a password.", "RenriLin", "");
        }

        public void Dispose()
        {
            // Stops through connectToggle, as the command does.
            if (status == DeviceStatus.Connecting || status == DeviceStatus.Connected)
                connectToggle();
            Thread thread = sessionThread;
            // Waits up to 3 seconds for the session thread's teardown.
            if (thread != null)
                thread.Join(3000);
        }
    }

    /// <summary>
    /// The recent lines of a receiver's connection log.
    /// </summary>
    class LogQueue
    {
        /// <summary>
        /// At most 200 lines, oldest first, locked on the queue itself.
        /// </summary>
        Queue<string> lines = new Queue<string>();

        public void Add(string line)
        {
            lock (lines)
            {
                // Stamped with local time to the millisecond.
                lines.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
                // Over 200 lines, the oldest is dropped.
                if (lines.Count > 200)
                    lines.Dequeue();
            }
        }

        /// <summary>
        /// The lines as HTML, one to a line.
        /// </summary>
        public string GetAllLog()
        {
            lock (lines)
                return string.Join("<br>\n", lines.Select(WebUtility.HtmlEncode));
        }
    }
}
