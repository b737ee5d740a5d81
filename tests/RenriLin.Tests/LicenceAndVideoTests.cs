/*
 * Checks that LicenseChecker accepts no key and stays locked. Also checks that PlaybackVideoOnVLC
 * returns a reason message for a missing file, a bad URL or absent VLC, without becoming busy.
 */
using System.IO;
using Renrilin;
using Renrilin.Video;
using Xunit;

namespace RenriLin.Tests
{
    public class LicenceAndVideoTests
    {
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
                // The temp file exists, so this call gets past the file check.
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
