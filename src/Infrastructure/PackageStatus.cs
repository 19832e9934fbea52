/*
 * Loads and saves the shared package status map, from file name to status text, as indented JSON
 * at App.PackageStatusLocation. Save writes the main file first. It then copies the same text into
 * the primary folder, the beta folder and per-letter folders, choosing each from the keys present.
 * Calls to Save are serialized by one lock, while All reads without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RavenUpdater.Infrastructure
{
    public static class PackageStatus
    {
        public const string PendingName = "pending";
        public const string ClickToInstallName = "click to install";
        public const string FileNotFoundName = "file not found";
        public const string DownloadName = "downloading";
        public const string InstalledName = "installed";

        private static readonly object SaveLock = new object();

        public static Dictionary<string, string> All()
        {
            var result = new Dictionary<string, string>();
            // A missing file, empty text or the JSON literal null all yield an empty map;
            // malformed JSON throws from the deserializer.
            if (File.Exists(App.PackageStatusLocation))
            {
                var content = File.ReadAllText(App.PackageStatusLocation);
                if (!string.IsNullOrEmpty(content))
                {
                    var temp = JsonConvert.DeserializeObject<Dictionary<string, string>>(content);
                    if (temp != null)
                    {
                        result = temp;
                    }
                }
            }
            return result;
        }

        public static void Save(Dictionary<string, string> status)
        {
            lock (SaveLock)
            {
                // A null map writes nothing, not even the main file.
                if (status == null) return;

                var contents = JsonConvert.SerializeObject(status, Formatting.Indented);
                File.WriteAllText(App.PackageStatusLocation, contents);

                var primaryPath = Properties.Settings.Default.PrimaryRoot;

                if (Directory.Exists(primaryPath))
                {
                    if (status.Any(d => d.Key.Contains("primary")))
                    {
                        File.WriteAllText(Path.Combine(primaryPath, "update_package_status.txt"), contents);
                    }
                }

                // The beta folder is PrimaryRoot with a b appended, so a root of D:\App gives
                // D:\Appb.
                var betaPath = Properties.Settings.Default.PrimaryRoot + "b";
                if (Directory.Exists(betaPath))
                {
                    if (status.Any(d => d.Key.Contains("beta")))
                    {
                        File.WriteAllText(Path.Combine(betaPath, "update_package_status.txt"), contents);
                    }
                }

                // Every other key names an edition by the text after its last underscore and
                // before the first dot: pkg_x.exe gives x. A key with no underscore uses its whole
                // name up to the first dot.
                foreach (var item in status.Where(d => !d.Key.Contains("primary") && !d.Key.Contains("beta")))
                {
                    var letter = item.Key.Split('_').LastOrDefault();

                    if (string.IsNullOrEmpty(letter))
                        continue;

                    letter = letter.Split('.').FirstOrDefault();

                    if (string.IsNullOrEmpty(letter))
                        continue;

                    // The folder sits under the system drive root unless PrimaryRoot exists on
                    // another drive, whose root then wins: a system drive of C:\ and a PrimaryRoot
                    // of D:\App give D:\x.
                    var root = Path.GetPathRoot(Environment.SystemDirectory);
                    if (Directory.Exists(primaryPath))
                    {
                        var r = Directory.GetDirectoryRoot(primaryPath);
                        if (!r.Equals(root, StringComparison.OrdinalIgnoreCase))
                        {
                            root = r;
                        }
                    }

                    var dir = Path.Combine(root, letter);
                    if (Directory.Exists(dir))
                    {
                        // Only these per-letter copies catch and log failures; an error writing
                        // the main, primary or beta file propagates to the caller.
                        try
                        {
                            File.WriteAllText(Path.Combine(dir, "update_package_status.txt"), contents);
                        }
                        catch (Exception e)
                        {
                            RavenLog.Error(e.ToString());
                        }
                    }

                }


            }
        }
    }
}
