/*
 * Runs the process as a Windows service hosting one MyUPSMonitor instance.
 */
using System.Timers;
using System.Management;
using System.IO.Ports;
using System.ServiceProcess;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Collections.Concurrent;

namespace MyUPSMonitor
{
    internal static class Program
    {
        static void Main()
        {
            // Blocks until the service stops, and needs the Service Control Manager to start the
            // process.
            ServiceBase.Run(new MyUPSMonitor());
        }
    }
}
