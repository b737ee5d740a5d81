/*
 * Controls the default render endpoint through NAudio's Core Audio wrappers, and maps Core Audio
 * endpoint IDs to legacy waveOut device numbers through winmm driver messages. Muting and unmuting
 * look up the default multimedia output device afresh on every call. Unmuting fades the volume
 * back up instead of jumping to it. Failures are not thrown: they are sent as coded signals
 * through `SignalSender` and traced.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
namespace Renrilin.Utilities
{
    static class AudioHelper
    {
        /// <summary>
        /// Mute System Speakers
        /// </summary>
        public static void MuteSpeakers()
        {
            Trace.WriteLine("Muting Computer Audio");
            try
            {
                //Get Master Volume Info
                MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
                // Each null check returns after a distinct error signal, so a report shows which
                // lookup step failed.
                if (deviceEnumerator == null)
                {
                    SignalSender.SendSignal("Error_CannotMute_1");
                    return;
                }
                MMDevice defaultDevice = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                if (defaultDevice == null)
                {
                    SignalSender.SendSignal("Error_CannotMute_2");
                    return;
                }
                // Endpoints that report no hardware mute support are left alone.
                if (!defaultDevice.AudioEndpointVolume.HardwareSupport.HasFlag(EEndpointHardwareSupport.Mute))
                {
                    // The warning appears once per process; later calls return silently because of
                    // `HardwareProbNotified`.
                    if (!HardwareProbNotified)
                    {
                        SignalSender.SendSignal("Error_HardwareDoesNotSupportMute");
                        // `BeginInvoke` queues the message box on the application's UI thread
                        // without blocking this caller, which may be a worker thread.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => { System.Windows.MessageBox.Show("Local PC speakers cannot be muted. Code: NoHWMuteSupport", "RenriLin", MessageBoxButton.OK, MessageBoxImage.Warning); }));
                        HardwareProbNotified = true;
                    }
                    return;
                }
                defaultDevice.AudioEndpointVolume.Mute = true;

            }
            catch (Exception ex)
            {
                SignalSender.SendSignal("Error_SysVolumeCoundNotbeMuted_" + ex.Message);
                Trace.TraceWarning("System Volume could not be muted");
            }
        }
        /// <summary>
        /// Process-wide flag, set once the missing-mute warning has been shown.
        /// </summary>
        private static bool HardwareProbNotified = false;
        /// <summary>
        /// Returns the device name followed by one letter each for mute, volume and meter support,
        /// taken from the first letter of "True" or "False". For example, a device "Speakers" with
        /// mute and volume but no meter gives "Speakers_TTF". Returns an empty string on failure.
        /// </summary>
        public static string HardwareFlags()
        {
            string toReturn = "";
            try
            {
                //Get Master Volume Info
                MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
                if (deviceEnumerator == null)
                {
                    SignalSender.SendSignal("Error_CannotFindHardwareFlags_1");
                    return toReturn;
                }
                MMDevice defaultDevice = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                if (defaultDevice == null)
                {
                    SignalSender.SendSignal("Error_CannotFindHardwareFlags_2");
                    return toReturn;
                }
                toReturn = defaultDevice.DeviceFriendlyName + "_" + defaultDevice.AudioEndpointVolume.HardwareSupport.HasFlag(EEndpointHardwareSupport.Mute).ToString().Substring(0, 1)
                    + defaultDevice.AudioEndpointVolume.HardwareSupport.HasFlag(EEndpointHardwareSupport.Volume).ToString().Substring(0, 1)
                    + defaultDevice.AudioEndpointVolume.HardwareSupport.HasFlag(EEndpointHardwareSupport.Meter).ToString().Substring(0, 1);
            }
            catch (Exception e)
            {
                SignalSender.SendSignal("Error_CannotFindHardwareFlags_" + e.Message);
            }
            return toReturn;
        }

        /// <summary>
        /// UnMute System Speakers
        /// </summary>
        public static void UnMuteSpeakers()
        {
            // Declared outside the try so the catch can put the levels reached so far into its
            // error signal.
            var oldVol = 0f;
            var curVol = 0f;
            try
            {
                //Get Master Volume Info
                MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
                if (deviceEnumerator == null)
                {
                    SignalSender.SendSignal("Error_CannotUnMute_1");
                    return;
                }
                MMDevice defaultDevice = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                if (defaultDevice == null)
                {
                    SignalSender.SendSignal("Error_CannotUnMute_2");
                    return;
                }
                // Returns early when the endpoint is already unmuted, so a volume the user has set
                // is not touched.
                if (!defaultDevice.AudioEndpointVolume.Mute)
                {
                    // This mean that someone has un-mutted the speakers, so its not our job to mess with the volume
                    return;
                }
                //... Store Old Value
                oldVol = defaultDevice.AudioEndpointVolume.MasterVolumeLevelScalar;
                curVol = 0;
                // Volume drops to zero before unmuting, so sound resumes silently and then fades
                // in.
                defaultDevice.AudioEndpointVolume.MasterVolumeLevelScalar = 0.0f;
                defaultDevice.AudioEndpointVolume.Mute = false;
                curVol = 0.1f;
                // Fades up in 0.1 steps of scalar volume (0 to 1), 50 ms apart. For oldVol 0.35 it
                // sets 0.1, 0.2 and 0.3, stops at 0.4, and then sets exactly 0.35. With oldVol 0
                // the loop is skipped.
                while (curVol < oldVol)
                {
                    defaultDevice.AudioEndpointVolume.MasterVolumeLevelScalar = curVol;
                    curVol += 0.1f;
                    Thread.Sleep(50);
                }
                defaultDevice.AudioEndpointVolume.MasterVolumeLevelScalar = oldVol;
            }
            catch (Exception ex)
            {
                SignalSender.SendSignal("Error_SysVolumeCoundNotbeUnMuted_" + oldVol + "_" + curVol + "_" + ex.Message);
                Trace.TraceWarning("System Volume could not be un-muted");
            }
        }

        /// <summary>
        /// Driver message codes: the first asks for the endpoint ID string, the second for its
        /// size.
        /// </summary>
        private static int DRV_QUERYFUNCTIONINSTANCEID = 0x811;
        private static int DRV_QUERYFUNCTIONINSTANCEIDSIZE = 0x812;

        [DllImport("winmm.dll")]
        private static extern int waveOutMessage(IntPtr hWaveOut, int uMsg, out int dwParam1, IntPtr dwParam2);

        [DllImport("winmm.dll")]
        private static extern int waveOutMessage(IntPtr hWaveOut, int uMsg, IntPtr dwParam1, int dwParam2);

        [DllImport("winmm.dll")]
        private static extern int waveOutGetNumDevs();

        /// <summary>
        /// Two-step driver query: the first message returns the byte size of the device's endpoint
        /// ID string, a buffer of that size is allocated in unmanaged memory, the second message
        /// fills it, and the string is copied out before the buffer is freed.
        /// </summary>
        public static string GetWaveOutEndpointId(int devNumber)
        {
            int sizeOfString;
            waveOutMessage((IntPtr)devNumber, DRV_QUERYFUNCTIONINSTANCEIDSIZE, out sizeOfString, IntPtr.Zero);
            string id = string.Empty;
            var ptrToString = Marshal.AllocHGlobal(sizeOfString);
            waveOutMessage((IntPtr)devNumber, DRV_QUERYFUNCTIONINSTANCEID, ptrToString, sizeOfString);
            id = Marshal.PtrToStringAuto(ptrToString);
            Marshal.FreeHGlobal(ptrToString);
            return id;
        }

        /// <summary>
        /// One active output endpoint: its Core Audio ID, its friendly name, and its waveOut
        /// number, which is -1 when no waveOut device matched.
        /// </summary>
        public class WaveOutDevice
        {
            public string EndpointGuid { get; set; }
            public string FullName { get; set; }
            public int WaveOutDeviceId { get; set; }
        }

        /// <summary>
        /// Returns the waveOut number of the endpoint whose ID matches exactly, or -1 when none
        /// matches or the match has no waveOut number. Each call enumerates all devices again.
        /// </summary>
        public static int GetDeviceNum(string ID)
        {
            foreach (WaveOutDevice device in GetWaveOutDevices())
            {
                if (device.EndpointGuid == ID)
                {
                    return device.WaveOutDeviceId;
                }
            }
            return -1;
        }

        public static List<WaveOutDevice> GetWaveOutDevices()
        {
            List<WaveOutDevice> WaveOutDevices = new List<WaveOutDevice>();

            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();

            // All states are enumerated, but only active endpoints are kept. Every endpoint is
            // disposed, kept or not.
            foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.All))
            {
                if (endpoint.State == DeviceState.Active)
                {
                    var waveOutDevice = new WaveOutDevice() { EndpointGuid = endpoint.ID, FullName = endpoint.FriendlyName, WaveOutDeviceId = -1 };

                    // Compares the endpoint against each waveOut index in turn, with two driver
                    // queries per index, and stops at the first index whose ID matches.
                    for (int i = 0; i < waveOutGetNumDevs(); i++)
                    {
                        if (AudioHelper.GetWaveOutEndpointId(i) == waveOutDevice.EndpointGuid)
                        {
                            waveOutDevice.WaveOutDeviceId = i;
                            break;
                        }
                    }
                    WaveOutDevices.Add(waveOutDevice);
                }
                endpoint.Dispose();
            }
            enumerator.Dispose();
            return WaveOutDevices;
        }
    }
}
