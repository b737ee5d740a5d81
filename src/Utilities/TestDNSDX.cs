/*
 * Holds static Bonjour DNS-SD state: an event manager created when the class is first used, and
 * two service fields that start as null. It also declares static handlers for a browsed service
 * being found and being lost, which take the service reference, flags, interface index, name, type
 * and domain.
 */
using System;
using Bonjour;

namespace Renrilin.Utilities
{
    static class TestDNSDX
    {
        private static DNSSDEventManager eventManager = new DNSSDEventManager();
        private static DNSSDService browser = null;
        static private DNSSDService service = null;

        public static void ServiceFound(DNSSDService sref, DNSSDFlags flags, uint ifIndex, string serviceName, string regType, string domain)
        {
            try
            {
            }
            catch (Exception) { }
        }

        public static void ServiceLost(DNSSDService sref, DNSSDFlags flags, uint ifIndex, string serviceName, string regType, string domain)
        {
            try
            {
            }
            catch (Exception) { }
        }
    }
}
