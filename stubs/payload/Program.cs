// Stand-in for the app's own installer (payload.exe), which is another product's and can't be
// had here. `/S [/D=<folder>]` copies this exe into the folder as the app and registers it under
// Uninstall, the values the setup's FindInstalled reads. Started without /S, as the installed
// app, it does nothing.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace SkidHubSetup
{
    static class Payload
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Build.ProductName;

        static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/S") < 0) return 0;
            try
            {
                // The setup passes /D= last and unquoted, so a folder with spaces arrives split
                // over several arguments.
                int d = Array.FindIndex(args, a => a.StartsWith("/D="));
                string dir = d >= 0 ? string.Join(" ", args, d, args.Length - d).Substring(3) : null;
                // An update has no /D= and keeps the folder already registered.
                if (dir == null)
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    {
                        dir = Convert.ToString(k?.GetValue("InstallLocation"));
                    }
                }
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "Programs", Build.ProductName);

                Directory.CreateDirectory(dir);
                File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(dir, Build.ExeName + ".exe"), true);
                using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    k.SetValue("DisplayName", Build.ProductName);
                    k.SetValue("DisplayVersion", Build.Version);
                    k.SetValue("InstallLocation", dir);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
