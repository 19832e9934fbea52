/*
 * Starts the updater as a single instance, sets up logging and settings, and applies downloaded
 * packages after an installer hands over control. Command-line options give a parent process id,
 * an installed version and a showwindow flag. The first instance reads them in OnStartup, and the
 * running instance receives them in SignalExternalCommandLineArgs. Both paths pass them to
 * RunUpdates, which waits for the parent process to exit. Then, on the UI thread, it compares each
 * package file with the installed version and either installs the package or marks it installed.
 * The local folder and file paths below resolve under the current working directory rather than
 * the executable's folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Shell;
using Newtonsoft.Json;
using RavenUpdater.Infrastructure;
using RavenUpdater.Model;
using RavenUpdater.Properties;
using Settings = RavenUpdater.Properties.Settings;

namespace RavenUpdater
{
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        /// <summary>
        /// Name passed to SingleInstance so that a later launch finds the instance already running.
        /// </summary>
        private const string UniqueName = "{894F17BC-BADC-4832-9A41-FF4C907B71D2}";

        public static string IconsLocation
        {
            get { return Path.Combine(ResourcesLocation, "icons"); }
        }

        public static string InstallersLocation
        {
            get { return Path.Combine(PackagesLocation, "installers"); }
        }

        public static bool IsBetaInstalled
        {
            get
            {
                // The beta install is detected by a sibling folder whose name is the primary root
                // with "b" appended, so a root of X is looked up as Xb.
                var betaRoot = string.Format("{0}b", Settings.Default.PrimaryRoot);
                return Directory.Exists(betaRoot);
            }
        }

        public static bool IsPrimaryInstalled
        {
            get { return Directory.Exists(Settings.Default.PrimaryRoot); }
        }

        /// <summary>
        /// Search pattern for Directory.GetFiles; FindStatusPackages reads each matching file as a
        /// JSON Package.
        /// </summary>
        public static string PackageExtensionSearch
        {
            get { return "*.pkg"; }
        }

        public static string RavenUpdateConfigName
        {
            get { return "RavenUpdate.cfg"; }
        }

        public static string PackageStatusLocation
        {
            get { return Path.Combine(PackagesLocation, "update_package_status.txt"); }
        }

        public static string RavenUpdateConfigLocation
        {
            get { return Path.Combine(PackagesLocation, RavenUpdateConfigName); }
        }

        public static string PackagesLocation
        {
            // Environment.CurrentDirectory is the process working directory, so launching from
            // another folder points every local path at a different packages tree.
            get { return Path.Combine(Environment.CurrentDirectory, "packages"); }
        }

        public static string RemoteIconsLocation
        {
            // Unlike the local paths, this and RemoteSelfUpdateLocation are relative strings with
            // a trailing backslash and no root.
            get { return @"Resources\icons\"; }
        }

        public static string RemoteSelfUpdateLocation
        {
            get { return @"Resources\RavenUpdate\"; }
        }

        public static string ResourcesLocation
        {
            get { return Path.Combine(PackagesLocation, "resources"); }
        }

        public static string SelfUpdateLocation
        {
            get { return Path.Combine(Environment.CurrentDirectory, "selfupdate"); }
        }

        public static string FtpDns
        {
            get { return "updates.example"; } 
        }

        /// <summary>
        /// The FTP password, kept in the settings encrypted for this Windows user. A stored value that
        /// doesn't decrypt, such as one saved in plain text, reads as null, so the login shows again.
        /// </summary>
        public static string Password
        {
            get
            {
                try
                {
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Settings.Default.Password), null, DataProtectionScope.CurrentUser));
                }
                catch (Exception)
                {
                    return null;
                }
            }
            // Encrypts with DPAPI for the current Windows user and stores the result as Base64,
            // the form the getter reverses, so the value only decrypts under the same user
            // account.
            set { Settings.Default.Password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)); }
        }

        public static string Title
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("Raven Update {0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
        }

        #region ISingleInstanceApp Members

        /// <summary>
        /// Called in the running instance with the arguments of a later launch. Unlike startup, the
        /// window is brought forward unless showwindow=false is passed explicitly. RunUpdates runs
        /// on the calling thread here, so a positive pid makes this call wait until that process
        /// exits. Exceptions are logged and true is still returned.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            try
            {
                int parentPid;
                bool? showWindow;
                string installedVersion;
                ParseArguments(args, out parentPid, out showWindow, out installedVersion);
                if (!showWindow.HasValue || showWindow.Value)
                {
                    BringAppToForeground();
                }

                RunUpdates(installedVersion, parentPid);
            }
            catch (Exception ex)
            {
                RavenLog.Error(ex.ToString());
            }
            return true;
        }

        /// <summary>
        /// Persists user settings on any exit; a failing save is only logged, so the base exit
        /// handling still runs.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                RavenLog.Info("Saving settings and exiting application.");
                if (Settings.Default != null)
                {
                    Settings.Default.Save();
                }
            }
            catch (Exception ex)
            {
                RavenLog.Error(ex.ToString());
            }
            base.OnExit(e);
        }

        /// <summary>
        /// Registers exception logging first so that failures in the later steps are recorded, then
        /// either continues as the first instance or shuts down when another instance already holds
        /// UniqueName.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            Dispatcher.UnhandledException += Dispatcher_UnhandledException;
            Trace.Listeners.Add(new RavenTraceListener("raven_update_log.txt"));
            // Flushes the trace listeners after each write so the log file stays complete even if
            // the process ends abruptly.
            Trace.AutoFlush = true;

            RavenLog.Info("Startup at: " + DateTime.Now);

            Limilabs.FTP.Log.Enabled = true;

            Xceed.Wpf.Toolkit.Licenser.LicenseKey = "YOUR-XCEED-LICENSE-KEY";
            if (SingleInstance<App>.InitializeAsFirstInstance(UniqueName))
            {
                RavenLog.Info("Startup first instance");
                try
                {
                    // Creating the icons folder also creates the packages and resources folders
                    // above it, and FindStatusPackages needs the packages folder to exist.
                    Directory.CreateDirectory(IconsLocation);
                    Directory.CreateDirectory(SelfUpdateLocation);

                    // UpgradedNeeded defaults to true in a fresh user settings file, which is what
                    // a new application version starts with. Upgrade copies the previous version's
                    // values in, and clearing and saving the flag keeps this to one run per
                    // version.
                    if (Settings.Default.UpgradedNeeded)
                    {
                        Settings.Default.Upgrade();
                        Settings.Default.UpgradedNeeded = false;
                        Settings.Default.Save();
                        RavenLog.Info("Upgrading settings, must be a new version.");
                    }

                    int parentPid;
                    bool? showWindow;
                    string installedVersion;
                    ParseArguments(e.Args, out parentPid, out showWindow, out installedVersion);

                    // The window is created even when it stays hidden, since RunUpdates and
                    // BringAppToForeground reach it through Current.MainWindow; it is shown only
                    // for an explicit showwindow=true.
                    var runningWindow = new MainWindow
                    {
                        WindowState = showWindow.HasValue && showWindow.Value ? WindowState.Normal : WindowState.Minimized
                    };
                    Current.MainWindow = runningWindow;
                    if (showWindow.HasValue && showWindow.Value)
                    {
                        Current.MainWindow.Show();
                    }

                    // RunUpdates may block while waiting for the parent process, so it runs off
                    // the UI thread; the continuation fires only on a fault and logs it.
                    Task.Run(() => RunUpdates(installedVersion, parentPid))
                        .ContinueWith(t => RavenLog.Error(t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception ex)
                {
                    RavenLog.Error(ex.ToString());
                    // A failure during first-instance setup is logged and ends the application
                    // instead of leaving it half started.
                    Shutdown();
                }
            }
            else
            {
                // Another instance already holds UniqueName, so this launch ends here.
                Shutdown();
            }
        }

        private static void BringAppToForeground()
        {
            // Posted to the UI dispatcher because callers can be on other threads; nothing happens
            // if the main window is not a MainWindow.
            Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var window = Current.MainWindow as MainWindow;
                if (window != null)
                {
                    window.BringToForeground();
                }
            }));
        }

        /// <summary>
        /// Reads every package file in the packages folder as JSON. Only files whose name is a key
        /// in the status table get a Status and a LocalFileName, and RunUpdates uses LocalFileName
        /// to pick them out. Files that fail to read or parse are logged and skipped, so one bad
        /// file does not stop the rest.
        /// </summary>
        private static IEnumerable<Package> FindStatusPackages()
        {
            var found = new List<Package>();
            var statuses = PackageStatus.All();
            foreach (var packageFile in Directory.GetFiles(PackagesLocation, PackageExtensionSearch))
            {
                try
                {
                    var json = File.ReadAllText(packageFile);
                    var package = JsonConvert.DeserializeObject<Package>(json);
                    var filename = new FileInfo(packageFile).Name;
                    if (statuses.ContainsKey(filename))
                    {
                        package.Status = statuses[filename];
                        package.LocalFileName = filename;
                    }
                    found.Add(package);
                }
                catch (Exception ex)
                {
                    RavenLog.Error(ex.ToString());
                }
            }
            return found;
        }

        /// <summary>
        /// Each argument is split into words after removing "--" and turning "=" into a space, so
        /// "--pid=1234" becomes "pid" and "1234", and each keyword takes the next word as its
        /// value. "version" and "pid" match case-sensitively, while "showwindow" matches in any
        /// case. Without the options, pid stays -1, showWindow stays null and the version stays
        /// empty. A pid keyword with no readable number sets pid to 0, and a version keyword in
        /// last place sets the version to null.
        /// </summary>
        private static void ParseArguments(IList<string> args, out int pid, out bool? showWindow, out string runningVersion)
        {
            pid = -1;
            showWindow = null;
            runningVersion = string.Empty;
            var parameters = new List<string>();
            foreach (var arg in args)
            {
                parameters.AddRange(arg.Replace("--", "").Replace("=", " ").Split(' '));
            }

            for (var i = 0; i < parameters.Count; i++)
            {
                var param = parameters[i];
                switch (param)
                {
                    case "version":
                        runningVersion = parameters.ElementAtOrDefault(i + 1);
                        break;
                    case "pid":
                        int.TryParse(parameters.ElementAtOrDefault(i + 1), out pid);
                        break;
                    default:
                        if (param.Equals("showwindow", StringComparison.OrdinalIgnoreCase))
                        {
                            bool value;
                            if (bool.TryParse(parameters.ElementAtOrDefault(i + 1), out value))
                            {
                                showWindow = value;
                            }    
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Does nothing unless both a version and a positive pid were given. It polls every 100 ms
        /// until the process with that id has exited or no such process is found. Then it parses
        /// the installed version and does the package work on the UI thread, ending with a refresh
        /// of the main view model's list.
        /// </summary>
        private static void RunUpdates(string installedVersion, int pid)
        {
            if (string.IsNullOrEmpty(installedVersion) || pid <= 0)
            {
                return;
            }

            var parent = Process.GetProcesses().FirstOrDefault(p => p.Id == pid);
            while (parent != null && !parent.HasExited) System.Threading.Thread.Sleep(100);
            var versions = installedVersion.Split('.');
            var installedMajor = int.Parse(versions.ElementAtOrDefault(0) ?? "0");
            var installedMinor = int.Parse(versions.ElementAtOrDefault(1) ?? "0");
            // A trailing "b" becomes a space, which int.Parse accepts as trailing whitespace, so
            // "2.1.3b" gives major 2, minor 1 and build 3. Missing parts count as 0, so "2" gives
            // 2.0.0.
            var installedBuild = int.Parse((versions.ElementAtOrDefault(2) ?? "0").Replace('b', ' '));

            Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only packages that had a status entry carry a LocalFileName, so all others are
                // skipped.
                var found = FindStatusPackages().Where(p => !string.IsNullOrEmpty(p.LocalFileName));
                foreach (var program in found)
                {
                    // A package without a version can't be compared, so it is installed only while
                    // its status reads "click to install" and is otherwise left as is.
                    if (string.IsNullOrEmpty(program.Version))
                    {
                        if (program.Status == "click to install")
                        {
                            program.InstallCommand.Execute(null);
                        }
                        continue;
                    }

                    var versionsFound = program.Version.Split('.');
                    var major = int.Parse(versionsFound.ElementAtOrDefault(0) ?? "0");
                    var minor = int.Parse(versionsFound.ElementAtOrDefault(1) ?? "0");
                    var build = int.Parse((versionsFound.ElementAtOrDefault(2) ?? "0").Replace('b', ' '));

                    // The test is strictly newer by major, then minor, then build. With 2.1.3
                    // installed, 2.2.0 and 2.1.4 qualify, while 2.1.3 and 2.0.9 fall through and
                    // are marked installed.
                    if (major > installedMajor ||
                        (major == installedMajor && (minor > installedMinor ||
                        (minor == installedMinor && build > installedBuild))))
                    {
                        // A newer package is installed only from the "click to install" state; in
                        // any other state it is left unchanged.
                        if (program.Status == "click to install")
                        {
                            program.InstallCommand.Execute(null);
                        }
                    }
                    else
                    {
                        program.MarkAsInstalled();
                    }
                }

                // The list is refreshed after the loop so the view shows the statuses just
                // changed; this relies on the main window's DataContext being a MainViewModel.
                var mainWindow = Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    var viewModel = (ViewModel.MainViewModel) mainWindow.DataContext;
                    viewModel.RefreshList();
                }
            }));
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs; an exception that reaches this handler still ends the process.
            RavenLog.Error(e.ExceptionObject.ToString());
        }

        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            RavenLog.Error(e.Exception.ToString());
            // Marking the exception handled keeps the application running after a failure on the
            // UI thread.
            e.Handled = true;
        }

        #endregion
    }
}
