/*
 * Holds the application launch time in a shared static field, and provides a report method that
 * returns false for every input.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NAudio.CoreAudioApi;
using System.ServiceProcess;


namespace Renrilin.Utilities
{
    static class ReportSender
    {
        public static DateTime TimeOfAppLaunch;
        public static bool sendReport(string report)
        {
            return false;
        }

    }
}
