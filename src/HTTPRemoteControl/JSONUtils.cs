/*
 * Builds the JSON strings used by the remote-control code. Each Get method copies fields from a
 * live singleton (DeviceController, AudioSource, VLCController or LicenseChecker) into a small
 * private class and hands it to JavaScriptSerializer, whose public property names become the JSON
 * keys. Most methods return null instead of throwing when the singleton reports it is not alive or
 * when an exception is caught, so callers must treat null as "no data". GetCommandDictionary runs
 * the other way, turning an incoming JSON object into a string dictionary. Nothing is cached:
 * every call reads current state and creates a new serializer.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Renrilin.Video;
using System.Diagnostics;

namespace Renrilin.HTTPRemoteControl
{
    class JSONUtils
    {
        /// <summary>
        /// Wire shape of one device; renaming a property changes the JSON key that clients read.
        /// </summary>
        class JSONDevice
        {
            public string ID
            {
                get;
                set;
            }
            public string Name
            {
                get;
                set;
            }
            public int Volume
            {
                get;
                set;
            }
            public string Status
            {
                get;
                set;
            }
            public string SubState
            {
                get;
                set;
            }
            public bool Buffering
            {
                get;
                set;
            }
            public int BufferingPercent
            {
                get;
                set;
            }
            
        }
        /// <summary>
        /// Serializes every device not marked hidden as a JSON array. Returns null when
        /// DeviceController is not alive or when reading any device throws, so one failing device
        /// drops the whole list.
        /// </summary>
        public static string GetDevices()
        {
            try
            {
                if (!DeviceController.IsInstanceAlive())
                {
                    return null;
                }
                List<JSONDevice> data = new List<JSONDevice>();
                foreach (AirplayDevice dev in DeviceController.Instance.Devices)
                {
                    // Hidden devices are left out of the array entirely, so clients never see them
                    // through this list.
                    if (!dev.IsHidden)
                    {
                        JSONDevice device = new JSONDevice();
                        device.ID = dev.FullName;
                        device.Name = dev.Name;
                        // Enums are sent by member name via ToString, so renaming an enum member
                        // changes the string clients see.
                        device.Status = dev.Status.ToString();
                        device.Volume = dev.Volume;
                        device.SubState = dev.SubState.ToString();
                        // The source properties are spelled Bufferring, while the JSON keys are
                        // Buffering and BufferingPercent.
                        device.Buffering = dev.Bufferring;
                        device.BufferingPercent = dev.BufferringPercent;
                        data.Add(device);
                    }
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // With no visible devices this yields an empty JSON array, not null, so null
                // signals only a dead controller or an exception.
                return serializer.Serialize(data);

            }
            catch (Exception ex)
            {
                Trace.WriteLine("JSONUtils: Exception in GETDEVICES:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Uses the same field mapping as GetDevices for a single device, but with no liveness
        /// check and no catch, so an exception from the device's getters reaches the caller; a null
        /// device gives null.
        /// </summary>
        public static string GetDevice(AirplayDevice device)
        {
            if (device == null)
            {
                return null;
            }
            JSONDevice data = new JSONDevice();
            data.ID = device.FullName;
            data.Name = device.Name;
            data.Status = device.Status.ToString();
            data.Volume = device.Volume;
            data.SubState = device.SubState.ToString();
            data.Buffering = device.Bufferring;
            data.BufferingPercent = device.BufferringPercent;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(data);

        }

        class JSONStreamingMode
        {
            public string StreamingMode
            {
                get;
                set;
            }
            public int BufferSize
            {
                get;
                set;
            }
        }
        /// <summary>
        /// Reports the current streaming mode by enum name plus a buffer size; returns null when
        /// AudioSource is not alive or throws.
        /// </summary>
        public static string GetStreamingModeInfo()
        {
            try
            {
                if (!AudioSource.IsInstanceAlive())
                {
                    return null;
                }
                JSONStreamingMode data = new JSONStreamingMode();
                data.StreamingMode = AudioSource.Instance.StreamingMode.ToString();
                if (AudioSource.Instance.StreamingMode == StreamingModeEnum.Custom)
                {
                    // Only Custom mode carries a real size, cast to int for the JSON number.
                    data.BufferSize = (int)AudioSource.Instance.ConfiguredBufferSize;
                }
                else
                {
                    // Any mode other than Custom sends -1, which clients must treat as a sentinel
                    // rather than as a size.
                    data.BufferSize = -1; //do not modify
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(data);
                
            }
            catch (Exception ex)
            {
                Trace.WriteLine("JSONUtils: Exception in GETStreamingModeInfo:" + ex.Message);
                return null;
            }
        }

        class JSONCaptureMode
        {
            public string CaptureMode
            {
                get;
                set;
            }
            public string Virtual_IN_ID
            {
                get;
                set;
            }
            public string Virtual_OUT_ID
            {
                get;
                set;
            }
            public string Specific_ID
            {
                get;
                set;
            }

            public bool CanModify
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Describes the capture setup: a short mode label, the IDs of the virtual line-in, virtual
        /// line-out and specific endpoint devices, and whether settings may be changed. Returns
        /// null when AudioSource is dead or throws.
        /// </summary>
        public static string GetCaptureMode()
        {
            try
            {
                if (!AudioSource.IsInstanceAlive())
                {
                    Trace.WriteLine("JSONUtils 114: Audio Source is dead. ");
                    return null;
                }
                JSONCaptureMode result = new JSONCaptureMode();

                result.CanModify = AudioSource.Instance.CanModifySettings;

                // The enum is mapped to fixed labels that clients compare against, e.g.
                // WASAPI_LOOPBACK_ON_DEFAULT_OUT_EP becomes "Direct" and VIRTUAL_CABLE becomes
                // "Virtual".
                if (AudioSource.Instance.CaptureMode == CaptureModeEnum.WASAPI_LOOPBACK_ON_DEFAULT_OUT_EP)
                {
                    result.CaptureMode = "Direct";
                }
                else if (AudioSource.Instance.CaptureMode == CaptureModeEnum.VIRTUAL_CABLE)
                {
                    result.CaptureMode = "Virtual";
                }
                else if (AudioSource.Instance.CaptureMode == CaptureModeEnum.SPECIFIC_ENDPOINT)
                {
                    result.CaptureMode = "Specific";
                }
                else
                {
                    // Any other enum value falls back to "None".
                    result.CaptureMode = "None";
                }

                //Virtual Capture Device IDs
                if (AudioSource.Instance.VCLineInDeviceInfo == null)
                {
                    // A missing device is sent as the four-character string "null", not JSON null,
                    // so clients must compare against that text.
                    result.Virtual_IN_ID = "null";
                }
                else
                {
                    result.Virtual_IN_ID = AudioSource.Instance.VCLineInDeviceInfo.ID;
                }
                if (AudioSource.Instance.VCLineOutDeviceInfo == null)
                {
                    result.Virtual_OUT_ID = "null";
                }
                else
                {
                    result.Virtual_OUT_ID = AudioSource.Instance.VCLineOutDeviceInfo.ID;
                }

                //Specific Capture Device ID
                if (AudioSource.Instance.SpecificEndpointDeviceInfo == null)
                {
                    // Follows the same string "null" convention as the virtual device IDs.
                    result.Specific_ID = "null";
                }
                else
                {
                    result.Specific_ID = AudioSource.Instance.SpecificEndpointDeviceInfo.ID;
                }


                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(result);

            }
            catch (Exception ex)
            {
                Trace.WriteLine("JSONUtils: Exception in GetCaptureMode:" + ex.Message);
                return null;
            }

        }

        /// <summary>
        /// Serializes ListOfCaptureDevices as-is, so the JSON keys follow the public properties of
        /// its element type; returns null when AudioSource is dead or throws.
        /// </summary>
        public static string GetListOfCaptureDevices()
        {
            try
            {
                if (!AudioSource.IsInstanceAlive())
                {
                    Trace.WriteLine("JSONUtils 159: Audio Source is dead. ");
                    return null;
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(AudioSource.Instance.ListOfCaptureDevices);

            }
            catch (Exception ex)
            {
                Trace.WriteLine("JSONUtils: Exception in GetListOfCaptureDevices:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Render-device counterpart of GetListOfCaptureDevices, with the same null rules.
        /// </summary>
        public static string GetListOfRenderDevices()
        {
            try
            {
                if (!AudioSource.IsInstanceAlive())
                {
                    Trace.WriteLine("JSONUtils 181: Audio Source is dead. ");
                    return null;
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(AudioSource.Instance.ListOfRenderDevices);

            }
            catch (Exception ex)
            {
                Trace.WriteLine("JSONUtils: Exception in GetListOfRenderDevices:" + ex.Message);
                return null;
            }
        }

        class VideoPlayer
        {
            public bool IsBusy
            {
                get;
                set; 
            }
        }

        /// <summary>
        /// Reads VLCController.Instance directly with no liveness check and no catch, so it never
        /// returns null and any exception reaches the caller.
        /// </summary>
        public static string GetVideoPlayerInfo()
        {
            VideoPlayer result = new VideoPlayer();
            result.IsBusy = VLCController.Instance.IsBusy;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(result);
        }

        class LicenseInfo
        {
            public bool IsUnlocked
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Wraps LicenseChecker.IsUnlocked() as {"IsUnlocked":true} or {"IsUnlocked":false}; like
        /// GetVideoPlayerInfo, it has no catch.
        /// </summary>
        public static string GetLicenseInfo()
        {
            LicenseInfo result = new LicenseInfo();
            result.IsUnlocked = LicenseChecker.IsUnlocked();

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string returnValue = serializer.Serialize(result);
            return returnValue;
        }

        class MasterInfo
        {
            public bool IsEnabled
            {
                get;
                set;
            }

            public string Status
            {
                get;
                set;
            }

            public int Volume
            {
                get;
                set;
            }

        }

        /// <summary>
        /// Reports the master panel flag, the controller status name and the master volume. Returns
        /// null when DeviceController is not alive, but has no catch, so getter exceptions
        /// propagate.
        /// </summary>
        public static string GetMasterInfo()
        {
            MasterInfo result = new MasterInfo();

            if (DeviceController.IsInstanceAlive())
            {
                result.IsEnabled = DeviceController.Instance.ShowMasterPanel;
                result.Status = DeviceController.Instance.Status.ToString();
                result.Volume = DeviceController.Instance.MasterVolume;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(result);
            }
            else
            {
                return null;
            }
           
        }


        /// <summary>
        /// Parses a JSON object such as {"key":"value"} into a string dictionary. Malformed JSON or
        /// any other exception is logged and yields null, so callers must check the result before
        /// indexing it.
        /// </summary>
        public static Dictionary<string,string> GetCommandDictionary(string json)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, string> commandDictionary = serializer.Deserialize<Dictionary<string, string>>(json);
                return commandDictionary;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("JSONUtils: Exception in GetCommandDictionary:" + ex.Message);
                return null;
            }

        }
        
    }
}
