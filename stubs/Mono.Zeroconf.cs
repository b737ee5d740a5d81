// Stand-in for the Mono.Zeroconf library, which no package registry serves: the members that
// RenriLin calls. (Shell: filled in by the receivers work.)
using System;
using System.Net;

namespace Mono.Zeroconf
{
    public enum AddressProtocol { Any, IPv4, IPv6 }

    public enum ServiceErrorCode { None, Unknown }

    public class TxtRecord
    {
        public void Add(string key, string value) { throw new NotImplementedException(); }
        public string this[string key] { get { throw new NotImplementedException(); } }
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
        public int NetworkInterface { get; private set; }
        public IPAddress HostAddress { get; private set; }
        public ushort Port { get; private set; }
        public TxtRecord TxtRecord { get; private set; }
        public bool Resolve(int timeoutMilliseconds) { throw new NotImplementedException(); }
    }

    public class ServiceBrowseEventArgs : EventArgs
    {
        public BrowseService Service { get; set; }
    }

    public delegate void ServiceBrowseEventHandler(object o, ServiceBrowseEventArgs args);

    public class ServiceBrowser : IDisposable
    {
        public event ServiceBrowseEventHandler ServiceAdded;
        public event ServiceBrowseEventHandler ServiceRemoved;
        public void Browse(int interfaceIndex, AddressProtocol addressProtocol, string regType, string domain) { throw new NotImplementedException(); }
        public void Dispose() { }
    }

    public class RegisterServiceEventArgs : EventArgs
    {
        public ServiceErrorCode ServiceError { get; set; }
        public bool IsRegistered { get; set; }
    }

    public delegate void RegisterServiceEventHandler(object o, RegisterServiceEventArgs args);

    public class RegisterService : IDisposable
    {
        public string Name { get; set; }
        public string RegType { get; set; }
        public string ReplyDomain { get; set; }
        public short Port { get; set; }
        public TxtRecord TxtRecord { get; set; }
        public event RegisterServiceEventHandler Response;
        public void Register() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
