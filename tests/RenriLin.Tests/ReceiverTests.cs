using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Mono.Zeroconf;
using Renrilin;
using Renrilin.Global;
using Renrilin.Utilities;
using Xunit;

namespace RenriLin.Tests
{
    public class ReceiverTests : IDisposable
    {
        public ReceiverTests() { Dispose(); }

        public void Dispose()
        {
            foreach (string name in new[] { ManualDeviceSettingsManager.FileName, DeviceSettingsManager.FileName })
                if (File.Exists(SettingsFile.PathOf(name)))
                    File.Delete(SettingsFile.PathOf(name));
        }

        [Fact]
        public void CustomReceiverIsAddedSavedAndRemoved()
        {
            DeviceController dc = DeviceController.CreateInstance();
            // The duplicate name "Kitchen" is still added under a distinct FullName. The 300 octet
            // and the empty name are rejected, leaving two devices.
            dc.AddManualDevice("192.0.2.10", 7000, "Kitchen", false, true, false);
            dc.AddManualDevice("192.0.2.11", 7000, "Kitchen", false, false, false);
            dc.AddManualDevice("192.0.2.300", 7000, "Bad", false, false, false);
            dc.AddManualDevice("192.0.2.12", 7000, "", false, false, false);

            Assert.Equal(2, dc.Devices.Count);
            AirplayDevice first = dc.Devices[0], second = dc.Devices[1];
            Assert.True(first.IsManual);
            Assert.Equal("Kitchen", first.Name);
            Assert.Equal("192.0.2.10:7000", first.IPAddress + ":" + first.Port);
            Assert.NotEqual(first.FullName, second.FullName);
            // The saved list keeps the order in which the devices were added.
            Assert.Equal(new[] { first.FullName, second.FullName }, ManualDeviceSettingsManager.GetSavedSettings().Select(s => s.FullName));

            // Removing by FullName updates both the live list and the saved file.
            dc.RemoveManualDevice(first.FullName);
            Assert.Equal(new[] { second }, dc.Devices);
            Assert.Equal(new[] { second.FullName }, ManualDeviceSettingsManager.GetSavedSettings().Select(s => s.FullName));
        }

        [Fact]
        public void ReceiverSettingsComeBackAndPasswordOnlyWhenAsked()
        {
            DeviceController dc = DeviceController.CreateInstance();
            dc.AddManualDevice("192.0.2.10", 7000, "Den", false, false, false);
            dc.AddManualDevice("192.0.2.11", 7000, "Hall", false, false, false);
            AirplayDevice den = dc.Devices[0], hall = dc.Devices[1];
            den.Volume = 37;
            // Both receivers get a password, but only Hall sets SavePassword, so only Hall's
            // password is restored.
            den.Password = hall.Password = "secret";
            hall.SavePassword = true;
            dc.SaveAllDeviceSettingsToDisk();

            // Init rereads the saved file; a new AirplayDevice with the same FullName then gets
            // its saved volume.
            DeviceSettingsManager.Init();
            AirplayDevice again = new AirplayDevice(den.FullName);
            Assert.Equal(37, again.Volume);
            Assert.Null(again.Password);
            Assert.Equal("secret", new AirplayDevice(hall.FullName).Password);

            // A refresh (as after the PC wakes) rebuilds the receivers with what was set since.
            den.Volume = 52;
            // The volume of 52 was set after the save, yet it must survive the rebuild.
            try { dc.refreshBrowsing(); }
            catch (FileNotFoundException) { } // under Mono, only the browser's start (it names WPF) fails
            Assert.Equal(52, dc.Devices.Single(d => d.Name == "Den").Volume);
        }

        [Fact]
        public void IsolatedRunKeepsCustomReceiverButWritesNoFile()
        {
            // A static flag, reset in finally so later tests write files again.
            GlobalFlags.IsIsolated = true;
            try
            {
                DeviceController dc = DeviceController.CreateInstance();
                dc.AddManualDevice("192.0.2.10", 7000, "Attic", false, false, false);
                Assert.Single(dc.Devices);
                dc.SaveAllDeviceSettingsToDisk();
                Assert.False(File.Exists(SettingsFile.PathOf(ManualDeviceSettingsManager.FileName)));
                Assert.False(File.Exists(SettingsFile.PathOf(DeviceSettingsManager.FileName)));
            }
            finally
            {
                ManualDeviceSettingsManager.SaveSettings(new System.Collections.Generic.List<ManualDeviceSettings>());
                GlobalFlags.IsIsolated = false;
            }
        }

        // Needs the receiver namespace (README's test command).
        [Fact]
        public void BonjourReceiverResolvesToItsAddressAndPort()
        {
            // Hands services from the browser's callback to the test thread.
            var found = new BlockingCollection<BrowseService>();
            BrowseService service;
            using (var browser = new ServiceBrowser())
            {
                browser.ServiceAdded += (o, e) => found.Add(e.Service);
                browser.Browse(0, AddressProtocol.IPv4, "_raop._tcp", "local");
                // Waits up to 10 s for each announcement and skips receivers until one whose name
                // ends in "@Open"; fails if none arrives in time.
                do Assert.True(found.TryTake(out service, 10000), "no receiver announced");
                while (!service.Name.EndsWith("@Open"));
            }
            Assert.True(AirplayDevice.isNameValid(service.Name));
            // A valid name needs text both before and after the @.
            Assert.False(AirplayDevice.isNameValid("Open") || AirplayDevice.isNameValid("@Open") || AirplayDevice.isNameValid("ID@"));
            var device = new AirplayDevice(service.Name) { InterfaceIndex = service.NetworkInterface, ServiceType = service.RegType, Domain = service.ReplyDomain };
            Assert.Equal("Open", device.Name);

            // Resolves by FullName plus the interface, service type and domain recorded from the
            // browse result.
            var resolver = new BrowseService(device.FullName, device.ServiceType, device.Domain, device.InterfaceIndex);
            Assert.True(resolver.Resolve(5000));
            Assert.Equal(5000, resolver.Port);
            Assert.Equal("false", resolver.TxtRecord["pw"]);
            // Finds the adapter whose IPv4 index matches the browse result; the resolved address
            // must be one of its unicast addresses.
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.GetIPProperties().GetIPv4Properties().Index == device.InterfaceIndex);
            Assert.Contains(nic.GetIPProperties().UnicastAddresses, a => a.Address.Equals(resolver.HostAddress));
            // Connecting proves that the resolved port is actually open.
            using (var client = new TcpClient())
                client.Connect(resolver.HostAddress, resolver.Port);

            // A name that no receiver announces must fail to resolve within 5 s.
            Assert.False(new BrowseService("000000000000@Nobody", "_raop._tcp", "local", 0).Resolve(5000));
        }
    }
}
