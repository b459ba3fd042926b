// Stand-in for AutoUpdater.NET (not served): a plain update check. It reads the XML manifest
// (<item><version>1.2.3.4</version><url>download link</url></item>), compares that version with
// the assembly's and offers the download link when the manifest's is newer.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static void Start(string appCast, Assembly assembly)
        {
            var item = XDocument.Load(appCast).Root;
            var version = new Version((string)item.Element("version"));
            var url = (string)item.Element("url");
            if (version <= assembly.GetName().Version)
            {
                return;
            }

            var answer = MessageBox.Show($"Version {version} is available. Download it now?\n{url}", "Update available",
                MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer == MessageBoxResult.Yes)
            {
                Process.Start(url);
            }
        }
    }
}
