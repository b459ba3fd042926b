// Stand-in for the maker's tooling helpers (not to be fetched): the program version, the device
// records and a device discovery that reads the devices from a text file beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JoeScan.Tooling.Models;

namespace JoeScan.Tooling
{
    public static class AssemblyVersionHelper
    {
        public static string Version => Assembly.GetEntryAssembly()?.GetName().Version.ToString();
    }

    /// <summary>
    /// Reads devices.txt beside the program: one device a line, "type serial address port
    /// firmware", e.g. "ScanSync 12345 192.168.1.50 80 2.1.0". Blank and malformed lines are
    /// skipped; without the file there are no devices.
    /// </summary>
    public static class DeviceDiscovery
    {
        private static string DevicesFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt");

        public static List<JSDeviceInfo> Discover()
        {
            var devices = new List<JSDeviceInfo>();
            if (!File.Exists(DevicesFile))
            {
                return devices;
            }

            foreach (var line in File.ReadAllLines(DevicesFile))
            {
                var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 5
                    && Enum.TryParse(fields[0], out ResponseDeviceType type)
                    && uint.TryParse(fields[1], out var serialNumber)
                    && int.TryParse(fields[3], out var port))
                {
                    devices.Add(new JSDeviceInfo
                    {
                        DeviceType = type,
                        SerialNumber = serialNumber,
                        IpAddress = fields[2],
                        Port = port,
                        FwRevision = fields[4]
                    });
                }
            }

            return devices;
        }
    }
}

namespace JoeScan.Tooling.Models
{
    public enum ResponseDeviceType
    {
        ScanHead,
        ScanSync
    }

    public class JSDeviceInfo
    {
        public ResponseDeviceType DeviceType { get; set; }
        public uint SerialNumber { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public string FwRevision { get; set; }
    }
}
