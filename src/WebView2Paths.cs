/*
 * Builds a per-user folder path under Local Application Data where WebView2 keeps its profile
 * data, and creates that folder; CreateDirectory does nothing when the folder already exists.
 */
using System;
using System.IO;

namespace PipeConnect.WebClient
{
    internal static class WebView2Paths
    {
        public static string UserDataFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Northwind Studio",
                    "PipeConnect",
                    "WebView2");
            }
        }

        public static void EnsureUserDataFolder()
        {
            Directory.CreateDirectory(UserDataFolder);
        }
    }
}
