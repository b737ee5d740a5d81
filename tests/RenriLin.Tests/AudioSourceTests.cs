/*
 * Tests AudioSource's latency settings and capture lifecycle, and the DACP server's volume
 * commands. The first test switches streaming modes and compares BufferSize values, then swaps in
 * IdleCapture so registering and unregistering two receivers can be watched without an audio
 * device. The second test adds a receiver to a DeviceController and reads the controller's private
 * DACPServer port by reflection. It then sends raw HTTP requests through Get, which checks only
 * the status line. Each test releases its singleton through the static Dispose.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NAudio.Wave;
using Renrilin;
using Xunit;

namespace RenriLin.Tests
{
    public class AudioSourceTests
    {
        /// <summary>
        /// A capture that delivers nothing and tells whether it is recording.
        /// </summary>
        class IdleCapture : IWaveIn
        {
            /// <summary>
            /// Set by StartRecording and cleared by StopRecording, so the test can see whether the
            /// source is capturing.
            /// </summary>
            public bool Recording;
            public WaveFormat WaveFormat { get; set; } = new WaveFormat(44100, 16, 2);
            /// <summary>
            /// Neither event is ever raised, so the source receives no audio.
            /// </summary>
            public event EventHandler<WaveInEventArgs> DataAvailable;
            public event EventHandler<StoppedEventArgs> RecordingStopped;
            public void StartRecording() { Recording = true; }
            public void StopRecording() { Recording = false; }
            public void Dispose() { }
        }

        [Fact]
        public void StreamingModeSetsTheLatencyAndCaptureRunsWhileReceiversAreRegistered()
        {
            AudioSource source = AudioSource.CreateInstance();
            source.StreamingMode = StreamingModeEnum.RealTime;
            // The RealTime size is kept only to show that Buffered picks a larger one.
            uint realTime = source.BufferSize;
            source.StreamingMode = StreamingModeEnum.Buffered;
            Assert.True(source.BufferSize > realTime);
            // Set while still Buffered; switching to Custom then makes BufferSize equal 1234, and
            // later changes in Custom mode show up at once (3000).
            source.ConfiguredBufferSize = 1234;
            source.StreamingMode = StreamingModeEnum.Custom;
            Assert.Equal(1234u, source.BufferSize);
            source.ConfiguredBufferSize = 3000;
            Assert.Equal(3000u, source.BufferSize);

            var capture = new IdleCapture();
            // Replaces the real capture before any receiver is registered.
            source.TestCapture = capture;
            AirplayDevice first = new AirplayDevice("A1@First"), second = new AirplayDevice("B2@Second");
            source.RegisterDevice(first);
            source.RegisterDevice(second);
            // Capture starts with the first receiver, and settings are locked while it runs.
            Assert.True(capture.Recording);
            Assert.False(source.CanModifySettings);
            source.UnRegisterDevice(first);
            // One receiver is still registered, so capture continues; it stops only after the last
            // one is removed.
            Assert.True(capture.Recording);
            source.UnRegisterDevice(second);
            Assert.False(capture.Recording);
            Assert.True(source.CanModifySettings);
            AudioSource.Dispose();
        }

        /// <summary>
        /// Sends a minimal HTTP/1.1 GET ended by a blank line, with an Active-Remote header only
        /// when activeRemote is not null. Returns only the first response line, e.g. "HTTP/1.1 204
        /// No Content".
        /// </summary>
        static string Get(int port, string path, string activeRemote)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                NetworkStream ns = client.GetStream();
                string header = activeRemote == null ? "" : "Active-Remote: " + activeRemote + "\r\n";
                byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: renrilin\r\n" + header + "\r\n");
                ns.Write(request, 0, request.Length);
                return new StreamReader(ns).ReadLine();
            }
        }

        [Fact]
        public void DacpServerTurnsTheVolumeOfTheReceiverNamedByActiveRemote()
        {
            DeviceController controller = DeviceController.CreateInstance();
            try
            {
                AirplayDevice device = new AirplayDevice("C3@Kitchen");
                controller.Devices.Add(device);
                device.Volume = 50;
                int port = GetDacpPort(controller);
                // The decimal ActiveRemote value picks the receiver that a request controls.
                string remote = device.ActiveRemote.ToString();

                Assert.Matches("^[0-9A-F]{16}$", DACPServer.DacpID);
                Assert.Equal("HTTP/1.1 204 No Content", Get(port, "/ctrl-int/1/volumeup", remote));
                // Each command moves the volume by 5: 50 up to 55, then two downs to 45. From 98
                // one up stops at 100.
                Assert.Equal(55, device.Volume);
                Get(port, "/ctrl-int/1/volumedown", remote);
                Get(port, "/ctrl-int/1/volumedown", remote);
                Assert.Equal(45, device.Volume);
                device.Volume = 98;
                Get(port, "/ctrl-int/1/volumeup", remote);
                Assert.Equal(100, device.Volume);

                // An unknown remote or command gives 404 and no header gives 400; the final check
                // shows none of these changed the volume.
                Assert.Equal("HTTP/1.1 404 Not Found", Get(port, "/ctrl-int/1/volumeup", (device.ActiveRemote + 1).ToString()));
                Assert.Equal("HTTP/1.1 404 Not Found", Get(port, "/ctrl-int/1/nextitem", remote));
                Assert.Equal("HTTP/1.1 400 Bad Request", Get(port, "/ctrl-int/1/volumeup", null));
                Assert.Equal(100, device.Volume);
            }
            finally
            {
                // Runs even when an assertion fails, so the controller singleton does not leak
                // into later tests.
                DeviceController.Dispose();
            }
        }

        static int GetDacpPort(DeviceController controller)
        {
            // DacpServer is a private instance field, so reflection is the only way to read its
            // Port.
            var field = typeof(DeviceController).GetField("DacpServer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return ((DACPServer)field.GetValue(controller)).Port;
        }
    }
}
