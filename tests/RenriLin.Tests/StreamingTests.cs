/*
 * End-to-end streaming tests against local receivers on ports 5000 and 5001. Each test gets a
 * fresh DeviceController with no saved manual devices, master volume 100, and a generated 1 kHz
 * tone as the capture source. The receivers write what they play into files under RECEIVER_OUT.
 * The tests poll device status, then read the last second of those files to confirm the tone
 * arrives and that volume changes lower its level. They also cover password prompts, the
 * trial-expiry hook and dropping a stored verification key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Renrilin;
using Renrilin.Global;
using Renrilin.Utilities;
using Xunit;

namespace RenriLin.Tests
{
    /// <summary>
    /// Streaming to the receivers of tests/with-receiver.sh, whose output folder is RECEIVER_OUT.
    /// </summary>
    public class StreamingTests : IDisposable
    {
        DeviceController controller;

        public StreamingTests()
        {
            // Set before CreateInstance so the controller is built in isolated mode. The empty
            // manual list is saved so no devices carry over from earlier runs.
            GlobalFlags.IsIsolated = true;
            ManualDeviceSettingsManager.SaveSettings(new List<ManualDeviceSettings>());
            controller = DeviceController.CreateInstance();
            controller.MasterVolume = 100;
            AudioSource.CreateInstance().TestCapture = new ToneWaveIn();
            AudioSource.Instance.StreamingMode = StreamingModeEnum.RealTime;
        }

        public void Dispose()
        {
            // Static disposal of the controller, so the next test's constructor creates a new
            // instance.
            DeviceController.Dispose();
        }

        /// <summary>
        /// A custom receiver as the dialog adds one of type "Shairport" (digestAuth).
        /// </summary>
        AirplayDevice add(string name, ushort port, bool encryption)
        {
            controller.AddManualDevice("127.0.0.1", port, name, encryption, true, false);
            // Single() fails the test if the name matches no device or more than one.
            AirplayDevice device = controller.Devices.Single(d => d.Name == name);
            device.Volume = 100;
            return device;
        }

        static bool waitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds, then checks once more so the
            // result reflects the final state.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        static string output(string file)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("RECEIVER_OUT"), file);
        }

        /// <summary>
        /// RMS of the last second played, once it is known to be the 1 kHz tone (2000 zero crossings).
        /// </summary>
        static double toneLevel(string file)
        {
            // One second of 44100 Hz 16-bit stereo is 44100 frames × 4 bytes = 176400 bytes.
            byte[] pcm = new byte[44100 * 4];
            using (var stream = new FileStream(output(file), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Length & ~3 rounds down to a whole frame, e.g. 1000003 becomes 1000000, then
                // steps back one second. FileShare.ReadWrite lets the receiver keep writing
                // meanwhile.
                stream.Seek((stream.Length & ~3) - pcm.Length, SeekOrigin.Begin);
                stream.Read(pcm, 0, pcm.Length);
            }
            double sum = 0;
            int crossings = 0;
            for (int i = 0; i < pcm.Length; i += 4)
            {
                // Only the left channel is read, the first short of each 4-byte frame.
                short sample = BitConverter.ToInt16(pcm, i);
                sum += (double)sample * sample;
                // Counts sign changes between consecutive left samples. A 1 kHz sine changes sign
                // twice per cycle, so about 2000 times in a second.
                if (i > 0 && (sample < 0) != (BitConverter.ToInt16(pcm, i - 4) < 0))
                    crossings++;
            }
            Assert.InRange(crossings, 1980, 2020);
            // Root mean square over the 44100 left-channel samples.
            return Math.Sqrt(sum / (pcm.Length / 4));
        }

        [Fact]
        public void EncryptedStreamPlaysTheToneAtTheReceiversVolumeUntilDisconnected()
        {
            AirplayDevice open = add("Open", 5000, true);
            open.ConnectToggleCommand.Execute(null);
            Assert.True(waitFor(() => open.Status == AirplayDevice.DeviceStatus.Connected), open.LogQ.GetAllLog());
            // Waits long enough for more than one second of tone to reach the output file.
            Thread.Sleep(3000);
            double loud = toneLevel("open.pcm");
            // A full-volume sine of amplitude 8000 has an RMS near 5657, so 1000 separates the
            // tone from silence.
            Assert.True(loud > 1000);
            Assert.Equal(AirplayDevice.ConnectedSubState.Streaming, open.SubState);

            open.Volume = 40;
            Thread.Sleep(2500);
            // A receiver volume of 40 must at least halve the measured level.
            Assert.True(toneLevel("open.pcm") < loud / 2);

            open.ConnectToggleCommand.Execute(null);
            Assert.True(waitFor(() => open.Status == AirplayDevice.DeviceStatus.Disconnected));
            Thread.Sleep(500);
            // After disconnecting, the output file must stop growing, so the stream has stopped.
            long played = new FileInfo(output("open.pcm")).Length;
            Thread.Sleep(1500);
            Assert.Equal(played, new FileInfo(output("open.pcm")).Length);
        }

        [Fact]
        public void ControllerConnectsBothReceiversAndTheMasterVolumeLowersBoth()
        {
            AirplayDevice open = add("Open", 5000, false), locked = add("Locked", 5001, false);
            // Both receivers get a password, but only Locked asks for one. SavePassword is
            // therefore expected true for Locked and false for Open.
            open.Password = locked.Password = "secret";
            controller.ConnectToggleCommand.Execute(null);
            // The controller's toggle connects every added device. On failure, Locked's log is
            // shown.
            Assert.True(waitFor(() => controller.NumberOfConnectedDevices == 2), locked.LogQ.GetAllLog());
            Assert.Equal(DeviceControllerStatusEnum.Connected, controller.Status);
            Assert.True(locked.SavePassword);
            Assert.False(open.SavePassword, "Open never asked for the password");
            Thread.Sleep(3000);
            double openLoud = toneLevel("open.pcm"), lockedLoud = toneLevel("locked.pcm");

            controller.MasterVolume = 40;
            Thread.Sleep(2500);
            // The master volume alone lowers both receivers below half their earlier level.
            Assert.True(toneLevel("open.pcm") < openLoud / 2);
            Assert.True(toneLevel("locked.pcm") < lockedLoud / 2);

            controller.ConnectToggleCommand.Execute(null);
            Assert.True(waitFor(() => controller.Status == DeviceControllerStatusEnum.Disconnected));
            Assert.Equal(AirplayDevice.DeviceStatus.Disconnected, locked.Status);
        }

        [Fact]
        public void LockedReceiverWithoutTheRightPasswordEndsDisconnectedWithTheReason()
        {
            AirplayDevice locked = add("Locked", 5001, false);
            locked.RemoteControlled = true;
            // First no password, then a wrong one. Each attempt must end Disconnected before the
            // next starts.
            foreach (string password in new[] { null, "wrong" })
            {
                locked.Password = password;
                locked.ConnectToggleCommand.Execute(null);
                Assert.True(waitFor(() => locked.Status == AirplayDevice.DeviceStatus.Disconnected));
            }
            string log = locked.LogQ.GetAllLog();
            Assert.Contains("asks for a password", log);
            Assert.Contains("refused the password", log);
            // A refused or missing password is not marked for saving.
            Assert.False(locked.SavePassword);
        }

        [Fact]
        public void TrialEndDisconnectsACustomReceiverTypedAsShairport()
        {
            AirplayDevice typed = add("Open", 5000, false);
            var expired = new ManualResetEventSlim();
            // Replaces the expiry hook with one that disconnects devices through the controller
            // and signals the test.
            LicenseChecker.trialExpired = () => { controller.DisconnectAllButOpenSourceDevices(); expired.Set(); };
            try
            {
                typed.ConnectToggleCommand.Execute(null);
                Assert.True(waitFor(() => typed.SubState == AirplayDevice.ConnectedSubState.Streaming), typed.LogQ.GetAllLog());
                // While streaming, starting the trial timer must not fire within 800 ms.
                LicenseChecker.startTimer(typed, 100);
                Assert.False(expired.Wait(800), "the session's own trial time is already running");

                LicenseChecker.stopTimer();
                // A timer started and immediately stopped must not fire later.
                LicenseChecker.startTimer(typed, 300);
                LicenseChecker.stopTimer();
                Assert.False(expired.Wait(800), "a stopped trial timer must not fire");

                LicenseChecker.startTimer(typed, 100);
                // Only this final start, with no stop, is allowed to expire and disconnect the
                // device.
                Assert.True(expired.Wait(5000));
                Assert.True(waitFor(() => typed.Status == AirplayDevice.DeviceStatus.Disconnected));
            }
            finally
            {
                // Resets the static timer and hook even when an assertion fails, so other tests
                // are unaffected.
                LicenseChecker.stopTimer();
                LicenseChecker.trialExpired = null;
            }
        }

        [Fact]
        public void PairingKeyThatNoLongerVerifiesIsDropped()
        {
            controller.AddManualDevice("127.0.0.1", 5000, "TV", false, false, true);
            AirplayDevice tv = controller.Devices.Single();
            // Gives the device a stored key. The test expects the connection attempt to end
            // disconnected and the key to be cleared.
            tv.DeviceVerificationKey = Convert.ToBase64String(new byte[32]);
            tv.ConnectToggleCommand.Execute(null);
            Assert.True(waitFor(() => tv.Status == AirplayDevice.DeviceStatus.Disconnected));
            Assert.Null(tv.DeviceVerificationKey);
        }
    }
}
