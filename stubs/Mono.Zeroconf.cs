// Stand-in for the Mono.Zeroconf library, which no package registry serves: only the members that
// RenriLin calls, handing the Bonjour work on to avahi-utils (avahi-browse, avahi-publish).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Mono.Zeroconf
{
    public enum AddressProtocol { Any, IPv4, IPv6 }

    public enum ServiceErrorCode { None, Unknown }

    public class TxtRecord
    {
        internal readonly Dictionary<string, string> Items = new Dictionary<string, string>();

        public void Add(string key, string value) { Items[key] = value; }

        /// <summary>
        /// The value of the key, or null when the record has no such key.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string value;
                return Items.TryGetValue(key, out value) ? value : null;
            }
        }
    }

    public class BrowseService
    {
        public BrowseService(string name, string regType, string replyDomain, int networkInterface)
        {
            Name = name; RegType = regType; ReplyDomain = replyDomain; NetworkInterface = networkInterface;
        }
        public string Name { get; private set; }
        public string RegType { get; private set; }
        public string ReplyDomain { get; private set; }
        /// <summary>
        /// The index of the network interface; 0 or less stands for any.
        /// </summary>
        public int NetworkInterface { get; private set; }
        public IPAddress HostAddress { get; private set; }
        public ushort Port { get; private set; }
        public TxtRecord TxtRecord { get; private set; }

        /// <summary>
        /// Resolves the service by its name (avahi-browse -r) on its interface to an IPv4 address,
        /// a port and a TXT record. False when that is not found within the time.
        /// </summary>
        public bool Resolve(int timeoutMilliseconds)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            bool resolved = false;
            Process avahi = Avahi.Start("avahi-browse", "-r -p -t -d " + Avahi.Quote(ReplyDomain) + " " + Avahi.Quote(RegType), (o, e) =>
            {
                if (e.Data == null)
                {
                    done.Set();
                    return;
                }
                // =;interface;protocol;name;type;domain;host;address;port;"k=v" "k=v" ...
                string[] f = e.Data.Split(new[] { ';' }, 10);
                IPAddress address;
                if (f.Length == 10 && f[0] == "=" && !resolved && Avahi.Unescape(f[3]) == Name
                    && (NetworkInterface <= 0 || Avahi.InterfaceIndex(f[1]) == NetworkInterface)
                    && IPAddress.TryParse(f[7], out address) && address.AddressFamily == AddressFamily.InterNetwork)
                {
                    HostAddress = address;
                    Port = ushort.Parse(f[8]);
                    TxtRecord = Avahi.ParseTxt(f[9]);
                    resolved = true;
                    done.Set();
                }
            }, null);
            done.WaitOne(timeoutMilliseconds);
            Avahi.Stop(avahi);
            return resolved;
        }
    }

    public class ServiceBrowseEventArgs : EventArgs
    {
        public BrowseService Service { get; set; }
    }

    public delegate void ServiceBrowseEventHandler(object o, ServiceBrowseEventArgs args);

    public class ServiceBrowser : IDisposable
    {
        Process avahi;

        public event ServiceBrowseEventHandler ServiceAdded;
        public event ServiceBrowseEventHandler ServiceRemoved;

        /// <summary>
        /// Runs avahi-browse until Dispose. Each announcement ('+') or withdrawal ('-') of the
        /// protocol asked for, on the interface asked for (0: any), raises ServiceAdded or
        /// ServiceRemoved.
        /// </summary>
        public void Browse(int interfaceIndex, AddressProtocol addressProtocol, string regType, string domain)
        {
            avahi = Avahi.Start("avahi-browse", "-p -d " + Avahi.Quote(domain) + " " + Avahi.Quote(regType), (o, e) =>
            {
                // +;interface;protocol;name;type;domain
                string[] f = e.Data == null ? new string[0] : e.Data.Split(';');
                if (f.Length != 6 || (addressProtocol != AddressProtocol.Any && f[2] != addressProtocol.ToString()))
                    return;
                int index = Avahi.InterfaceIndex(f[1]);
                ServiceBrowseEventHandler handler = f[0] == "+" ? ServiceAdded : f[0] == "-" ? ServiceRemoved : null;
                if (handler == null || (interfaceIndex > 0 && index != interfaceIndex))
                    return;
                try
                {
                    handler(this, new ServiceBrowseEventArgs { Service = new BrowseService(Avahi.Unescape(f[3]), regType, Avahi.Unescape(f[5]), index) });
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Zeroconf: browse handler failed: " + ex);
                }
            }, null);
        }

        public void Dispose()
        {
            Avahi.Stop(avahi);
            avahi = null;
        }
    }

    public class RegisterServiceEventArgs : EventArgs
    {
        public ServiceErrorCode ServiceError { get; set; }
        public bool IsRegistered { get; set; }
    }

    public delegate void RegisterServiceEventHandler(object o, RegisterServiceEventArgs args);

    public class RegisterService : IDisposable
    {
        Process avahi;
        bool established, disposed;

        public string Name { get; set; }
        public string RegType { get; set; }
        public string ReplyDomain { get; set; }
        public short Port { get; set; }
        public TxtRecord TxtRecord { get; set; }
        public event RegisterServiceEventHandler Response;

        /// <summary>
        /// Publishes the service with avahi-publish, which runs until Dispose. Response comes with
        /// IsRegistered once avahi-publish reports it established, or with ServiceError when
        /// avahi-publish ends before that.
        /// </summary>
        public void Register()
        {
            string args = (ReplyDomain == null ? "" : "-d " + Avahi.Quote(ReplyDomain) + " ")
                + "-s " + Avahi.Quote(Name) + " " + Avahi.Quote(RegType) + " " + (ushort)Port;
            if (TxtRecord != null)
                foreach (KeyValuePair<string, string> item in TxtRecord.Items)
                    args += " " + Avahi.Quote(item.Key + "=" + item.Value);
            avahi = Avahi.Start("avahi-publish", args, null, (o, e) =>
            {
                if (e.Data != null)
                    Trace.WriteLine("avahi-publish: " + e.Data);
                if (e.Data != null && e.Data.StartsWith("Established"))
                    established = true;
                else if (e.Data != null || established || disposed)
                    return;
                RegisterServiceEventHandler handler = Response;
                if (handler != null)
                    handler(this, new RegisterServiceEventArgs { IsRegistered = established, ServiceError = established ? ServiceErrorCode.None : ServiceErrorCode.Unknown });
            });
        }

        public void Dispose()
        {
            disposed = true;
            Avahi.Stop(avahi);
            avahi = null;
        }
    }

    /// <summary>
    /// Runs avahi-utils and reads their parsable output.
    /// </summary>
    static class Avahi
    {
        /// <summary>
        /// Starts the tool; its output lines go to onOutput, its error lines to onError (to Trace
        /// when null). A null line marks the end of a stream.
        /// </summary>
        public static Process Start(string tool, string args, DataReceivedEventHandler onOutput, DataReceivedEventHandler onError)
        {
            Process p = new Process();
            p.StartInfo = new ProcessStartInfo(tool, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = onOutput != null, RedirectStandardError = true };
            if (onOutput != null)
                p.OutputDataReceived += onOutput;
            p.ErrorDataReceived += onError ?? ((o, e) => { if (e.Data != null) Trace.WriteLine(tool + ": " + e.Data); });
            p.Start();
            if (onOutput != null)
                p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        public static void Stop(Process p)
        {
            if (p == null)
                return;
            try
            {
                if (!p.HasExited)
                    p.Kill();
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { } // it exited between the check and Kill
            p.Dispose();
        }

        public static string Quote(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Undoes avahi's escapes: "\064" is the byte 64 ('@'), "\." is '.'.
        /// </summary>
        public static string Unescape(string s)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 3 < s.Length && char.IsDigit(s[i + 1]) && char.IsDigit(s[i + 2]) && char.IsDigit(s[i + 3]))
                {
                    bytes.Add((byte)int.Parse(s.Substring(i + 1, 3)));
                    i += 3;
                    continue;
                }
                if (s[i] == '\\' && i + 1 < s.Length)
                    i++;
                bytes.AddRange(Encoding.UTF8.GetBytes(s[i].ToString()));
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Reads avahi's TXT field: "k=v" "k2=v2" ..., each string quoted with '"' and '\' escaped.
        /// </summary>
        public static TxtRecord ParseTxt(string field)
        {
            TxtRecord txt = new TxtRecord();
            int start = 0;
            while (start < field.Length && (start = field.IndexOf('"', start)) >= 0)
            {
                int end = start + 1;
                while (end < field.Length && field[end] != '"')
                    end += field[end] == '\\' ? 2 : 1;
                string item = Unescape(field.Substring(start + 1, Math.Min(end, field.Length) - start - 1));
                int eq = item.IndexOf('=');
                txt.Add(eq < 0 ? item : item.Substring(0, eq), eq < 0 ? "" : item.Substring(eq + 1));
                start = end + 1;
            }
            return txt;
        }

        /// <summary>
        /// The index of the network interface with this name, 0 when there is none.
        /// </summary>
        public static int InterfaceIndex(string name)
        {
            foreach (System.Net.NetworkInformation.NetworkInterface n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.Name == name)
                    return n.GetIPProperties().GetIPv4Properties().Index;
            }
            return 0;
        }
    }
}
