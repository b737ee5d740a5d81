using System.IO;
using System.Net;
using System.Threading;
using Renrilin;
using Renrilin.Video;
using Xunit;

namespace RenriLin.Tests
{
    public class LicenceAndVideoTests
    {
        static AirplayDevice Receiver(bool isOpenSource)
        {
            return new AirplayDevice("1@Name", IPAddress.Loopback, 5000, false, isOpenSource, false);
        }

        [Fact]
        public void TrialEndsOnlyForAClosedReceiverThatKeepsStreaming()
        {
            var expired = new ManualResetEventSlim();
            LicenseChecker.trialExpired = () => expired.Set();
            try
            {
                LicenseChecker.startTimer(Receiver(true), 50);
                Assert.False(expired.Wait(500), "an open-source receiver is not limited");

                LicenseChecker.startTimer(Receiver(false), 300);
                LicenseChecker.stopTimer();
                Assert.False(expired.Wait(800), "a stopped trial timer must not fire");

                LicenseChecker.startTimer(Receiver(false), 100);
                Assert.True(expired.Wait(5000), "the trial must end while a closed receiver streams");
            }
            finally
            {
                LicenseChecker.stopTimer();
                LicenseChecker.trialExpired = null;
            }
        }

        [Fact]
        public void NoLicenceKeyIsAccepted()
        {
            Assert.False(LicenseChecker.ActivateLicense("1", "KEY"));
            Assert.False(LicenseChecker.IsUnlocked());
        }

        [Fact]
        public void VideoPlaybackGivesTheReasonItCannotStart()
        {
            string file = Path.GetTempFileName();
            try
            {
                var vlc = VLCController.Instance;
                Assert.Equal("Video file not found.", vlc.PlaybackVideoOnVLC(file + ".missing", false));
                Assert.Equal("Invalid video URL.", vlc.PlaybackVideoOnVLC("not a url", true));
                Assert.Equal("VLC is not installed.", vlc.PlaybackVideoOnVLC(file, false));
                Assert.False(vlc.IsBusy);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
