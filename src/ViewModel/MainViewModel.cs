/*
 * Runs a package update check for the view: it reads locally saved package descriptions, and when
 * a network is available it also fetches a config file, drops recalled packages, downloads new
 * .pkg files over FTP, rebuilds the list, fetches icons, resumes one pending installer download
 * and looks for a newer build of itself. Most steps load the status store (PackageStatus, local
 * package file name to status text), change it and save it again, so each step passes its results
 * to the next through that store and through the files in PackagesLocation. The bound Packages
 * collection is rebuilt by LoadLocalPackages and patched by the other steps, and the Show flags
 * pick which panel the view shows. A timer repeats the check every 30 minutes, and a finished
 * check starts another while statuses are still pending and still changing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Limilabs.FTP.Client;
using Newtonsoft.Json;
using RavenUpdater.Annotations;
using RavenUpdater.Infrastructure;
using RavenUpdater.Infrastructure.Commands;
using RavenUpdater.Model;
using RavenUpdater.Properties;
using FtpException = Limilabs.FTP.Client.FtpException;

namespace RavenUpdater.ViewModel
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Exists only while a check runs: DoCheck creates it and its completion handler disposes
        /// it and sets it to null. DownloadInstallers reports progress through it, so that method
        /// must run inside a check.
        /// </summary>
        private BackgroundWorker backgroundWorker;
        /// <summary>
        /// Created once login completes; its ticks run DoCheck on the dispatcher thread that
        /// created it.
        /// </summary>
        private DispatcherTimer dispatcherTimer;

        private RelayCommand exitAppCommand;
        private ObservableCollection<Package> packages;
        private bool showAvailablePackages;
        private bool showFindingPackages;
        private bool showNoUpdatesAvailable;

        public MainViewModel()
        {
            ShowAvailablePackages = false;
            ShowFindingPackages = false;
            ShowNoUpdatesAvailable = false;

            Packages = new ObservableCollection<Package>();
            // LoadLocalPackages fills the list from the check's BackgroundWorker, under this lock.
            BindingOperations.EnableCollectionSynchronization(Packages, Packages);
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        public RelayCommand ExitAppCommand
        {
            get { return exitAppCommand ?? (exitAppCommand = new RelayCommand(OnRequestShutdown)); }
        }

        public ObservableCollection<Package> Packages
        {
            get { return packages; }
            set
            {
                packages = value;
                OnPropertyChanged("Packages");
            }
        }

        public bool ShowAvailablePackages
        {
            get { return showAvailablePackages; }
            set
            {
                showAvailablePackages = value;

                OnPropertyChanged("ShowAvailablePackages");
            }
        }

        /// <summary>
        /// Set true at the start of every DoCheck call and false when the worker completes.
        /// </summary>
        public bool ShowFindingPackages
        {
            get { return showFindingPackages; }
            set
            {
                showFindingPackages = value;

                OnPropertyChanged("ShowFindingPackages");
            }
        }

        /// <summary>
        /// Only the completion handler sets this to true, when the status store is empty after a
        /// check; nothing here sets it back to false.
        /// </summary>
        public bool ShowNoUpdatesAvailable
        {
            get { return showNoUpdatesAvailable; }
            set
            {
                showNoUpdatesAvailable = value;

                OnPropertyChanged("ShowNoUpdatesAvailable");
            }
        }

        /// <summary>
        /// Handles at most one installer per call. It scans the "pending" statuses, skips entries
        /// whose local .pkg does not parse, and for the first entry that parses it compares the
        /// local installer size with the remote one. For example, local 400 bytes and remote 1000
        /// resumes the download at byte 400. Equal sizes mark the entry "click to install". A
        /// missing remote file (size -1) or a smaller remote file marks it "file not found". The
        /// other pending entries wait for the repeat check started by DoCheck's completion handler.
        /// </summary>
        public void DownloadInstallers()
        {
            var statusList = PackageStatus.All();
            var pendingInstallers = statusList.Where(s => s.Value.Equals("pending", StringComparison.OrdinalIgnoreCase));
            foreach (var status in pendingInstallers)
            {
                using (var ftp = new Ftp())
                {
                    ftp.Connect(App.FtpDns);
                    ftp.Login(Settings.Default.Username, App.Password);

                    var json = File.ReadAllText(Path.Combine(App.PackagesLocation, status.Key));
                    var package = ParsePackage(json);

                    // The continue also disposes this FTP session before the next pending entry
                    // opens its own.
                    if (package == null) continue;

                    var localInstallerPath = Path.Combine(App.InstallersLocation, package.Url);
                    var folder = new FileInfo(localInstallerPath).DirectoryName;

                    if (folder != null) Directory.CreateDirectory(folder);

                    var localExistingLength = 0L;
                    if (File.Exists(localInstallerPath)) localExistingLength = new FileInfo(localInstallerPath).Length;
                    var remoteFileLength = ftp.FileExists(package.Url) ? ftp.GetFileSize(package.Url) : -1;

                    if (remoteFileLength > localExistingLength)
                    {
                        try
                        {
                            // The UserKey is passed as UserState so the ProgressChanged handler in
                            // DoCheck can find the package and show "downloading N%".
                            ftp.Progress += (s, e) =>
                            {
                                backgroundWorker.ReportProgress((int)e.Percentage, package.UserKey);
                            };

                            // Append mode places the stream at the end of the partial file, which
                            // matches the offset passed to Download.
                            using (var localFileStream = File.Open(localInstallerPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                            {
                                ftp.Download(package.Url, localExistingLength, localFileStream);
                            }

                            statusList[status.Key] = "click to install";
                            var p = packages.FirstOrDefault(d => d.UserKey == package.UserKey);
                            if (p != null) p.Status = "click to install";
                        }
                        catch (FtpException ex)
                        {
                            // The status stays "pending", so a later check retries the download
                            // from the new local length.
                            RavenLog.Error(ex.ToString());
                        }
                    }
                    else if (remoteFileLength == localExistingLength)
                    {
                        statusList[status.Key] = "click to install";
                        var p = packages.FirstOrDefault(d => d.UserKey == package.UserKey);
                        if (p != null) p.Status = "click to install";
                    }
                    else
                    {
                        statusList[status.Key] = "file not found";
                        var p = packages.FirstOrDefault(d => d.UserKey == package.UserKey);
                        if (p != null) p.Status = "file not found";
                    }

                    ftp.Close();
                    // Ending the loop here also means statusList, changed above, is not enumerated
                    // again.
                    break;
                }
            }
            PackageStatus.Save(statusList);
        }

        /// <summary>
        /// Copies the update config from the FTP server into PackagesLocation when the server has
        /// it. DoCheck calls SetPrimaryRootFolder right after this to read a config.
        /// </summary>
        public void DownloadConfig()
        {
            using (var ftp = new Ftp())
            {
                ftp.Connect(App.FtpDns);
                ftp.Login(Settings.Default.Username, App.Password);
                if (ftp.FileExists(App.RavenUpdateConfigName))
                    ftp.Download(App.RavenUpdateConfigName, Path.Combine(App.PackagesLocation, App.RavenUpdateConfigName));
            }
        }

        /// <summary>
        /// Drops packages that are no longer on the server. Removing 8 characters from a local key
        /// strips the hash prefix added by DownloadPackages, so "ABCD1234tools_X.pkg" is looked up
        /// remotely as "tools_X.pkg". Entries marked "installed" are never recalled. The installer
        /// path comes from the matching entry in Packages, so this relies on LoadLocalPackages
        /// having filled the list first. A failed delete is logged and the loop goes on.
        /// </summary>
        public void DoCheckRecalledPackages()
        {
            using (var ftp = new Ftp())
            {
                ftp.Connect(App.FtpDns);
                ftp.Login(Settings.Default.Username, App.Password);

                var statusList = PackageStatus.All();

                var recalledPackageKeys = new List<string>();
                foreach (var status in statusList.Where(status => status.Value != "installed"))
                {
                    var remoteFile = status.Key.Remove(0, 8);
                    if (!string.IsNullOrEmpty(remoteFile) && !ftp.FileExists(remoteFile))
                        recalledPackageKeys.Add(status.Key);
                }

                // Nothing was recalled, so the store is left unsaved.
                if (recalledPackageKeys.Count <= 0) return;

                foreach (var remove in recalledPackageKeys)
                {
                    if (statusList.ContainsKey(remove))
                        statusList.Remove(remove);

                    var packagePath = Path.Combine(App.PackagesLocation, remove);
                    if (File.Exists(packagePath))
                        try { File.Delete(packagePath); }
                        catch (Exception ex) { RavenLog.Error(ex.ToString()); }

                    var package = packages.FirstOrDefault(p => p.LocalFileName == remove);

                    if (package != null)
                    {
                        var installerPath = Path.Combine(App.InstallersLocation, package.Url);
                        if (File.Exists(installerPath))
                            try { File.Delete(installerPath); }
                            catch (Exception ex) { RavenLog.Error(ex.ToString()); }
                    }
                }
                PackageStatus.Save(statusList);
            }
        }

        /// <summary>
        /// Downloads every .pkg file in the FTP listing into memory, because the local name needs
        /// the file's MD5 hash. A key that is not yet in the status store is saved to disk and
        /// marked "pending" only if it applies to this machine. The store only grows here, so it is
        /// saved only when its count went up.
        /// </summary>
        public void DownloadPackages()
        {
            using (var ftp = new Ftp())
            {
                ftp.Connect(App.FtpDns);
                ftp.Login(Settings.Default.Username, App.Password);

                var statusList = PackageStatus.All();
                var statusCountBefore = statusList.Count;

                var itemList = ftp.GetList();
                foreach (var ftpItem in itemList)
                {
                    if (ftpItem.IsFile && ftpItem.Name.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase))
                    {
                        var sb = new StringBuilder();
                        var bytes = ftp.Download(ftpItem.Name, 0);
                        using (MD5 md5 = MD5.Create())
                        {
                            var hash = md5.ComputeHash(bytes);
                            foreach (var b in hash)
                                sb.Append(b.ToString("X2"));
                        }
                        var md5Hash = sb.ToString();
                        // The first 8 uppercase hex digits of the hash prefix the remote name. A
                        // changed remote file therefore gets a new local key and counts as a new
                        // package.
                        var hashShort = md5Hash.Substring(0, 8);

                        var localFileName = hashShort + ftpItem.Name;

                        // if new file or has already been deleted locally then check for install location
                        if (!statusList.ContainsKey(localFileName))
                        {
                            var isPrimaryRoot = localFileName.Contains("primary");
                            var isBeta = localFileName.Contains("beta");
                            var isRoot = false;
                            if (!isPrimaryRoot && !isBeta)
                            {
                                // For other names, the text after the last '_' up to the first '.'
                                // must name a folder at the system drive root. For example,
                                // "ABCD1234tools_X.pkg" gives "X", which is checked as C:\X when
                                // Windows is on C:.
                                var lastPart = localFileName.Split('_').LastOrDefault();
                                if (!string.IsNullOrEmpty(lastPart))
                                {
                                    var letter = lastPart.Split('.').FirstOrDefault();

                                    if (!string.IsNullOrEmpty(letter))
                                    {
                                        var rootPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), letter);
                                        isRoot = Directory.Exists(rootPath);
                                    }
                                }
                            }

                            if ((isPrimaryRoot && App.IsPrimaryInstalled) || (isBeta && App.IsBetaInstalled) || isRoot)
                            {
                                // check if installed
                                File.WriteAllBytes(Path.Combine(App.PackagesLocation, localFileName), bytes);
                                statusList.Add(localFileName, "pending");
                            }
                        }
                    }
                }

                // save status
                if (statusList.Count > statusCountBefore)
                    PackageStatus.Save(statusList);

                ftp.Close();
            }
        }

        /// <summary>
        /// Rebuilds Packages from the local .pkg files. A file whose UserKey matches a listed
        /// package that is already installed keeps that existing object. Every other file gives a
        /// new Package, whose status comes from the store and defaults to "pending" when the store
        /// has no entry. The icon becomes a full local path only when the icon file already exists.
        /// A file that fails to read is logged and skipped.
        /// </summary>
        public void LoadLocalPackages()
        {
            var statusList = PackageStatus.All();
            var distinctPackages = new List<Package>();
            var installedPackages = new List<Package>();

            var localFiles = Directory.GetFiles(App.PackagesLocation, App.PackageExtensionSearch);
            foreach (var localFile in localFiles)
            {
                try
                {
                    var json = File.ReadAllText(localFile);
                    var package = ParsePackage(json);
                    if (package == null) continue;

                    var activePackage = packages.FirstOrDefault(d => d.UserKey == package.UserKey);
                    if (activePackage != null && activePackage.IsInstalled)
                    {
                        installedPackages.Add(activePackage);
                        continue;
                    }

                    var localFileName = new FileInfo(localFile).Name;
                    package.Status = statusList.ContainsKey(localFileName) ? statusList[localFileName] : "pending";
                    package.LocalFileName = localFileName;
                    var iconPath = Path.Combine(App.IconsLocation, package.Icon);
                    if (File.Exists(iconPath)) package.Icon = iconPath;
                    distinctPackages.Add(package);
                }
                catch (Exception ex)
                {
                    RavenLog.Error(ex.ToString());
                }
            }

            try
            {
                // Takes the same lock object registered with EnableCollectionSynchronization,
                // because this runs on the worker thread while the view reads the collection.
                lock (packages)
                {
                    packages.Clear();

                    // Packages that are not installed come first, newest release first, followed
                    // by installed packages in the same order.
                    foreach (var package in distinctPackages.OrderByDescending(d => d.ReleasedDate))
                        packages.Add(package);

                    foreach (var package in installedPackages.OrderByDescending(d => d.ReleasedDate))
                        packages.Add(package);
                }
            }
            catch (Exception ex)
            {
                RavenLog.Error(ex.ToString());
            }
            finally
            {
                // Runs even if the rebuild failed, so the panel reflects whatever the list now
                // holds.
                ShowAvailablePackages = Packages != null && Packages.Any();
            }
        }

        /// <summary>
        /// Starts a check at once, then every 30 minutes. DispatcherTimer binds to the dispatcher
        /// of the calling thread, so this is meant to run on the UI thread.
        /// </summary>
        public void LoginComplete()
        {
            DoCheck();
            dispatcherTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMinutes(30)
            };

            dispatcherTimer.Tick += OnCheckForUpdates;
            dispatcherTimer.IsEnabled = true;
            dispatcherTimer.Start();
            GC.KeepAlive(dispatcherTimer);
        }

        /// <summary>
        /// Copies statuses from the store onto Package objects already in the list without adding
        /// or removing any. A package is left unchanged when its file has no store entry.
        /// </summary>
        public void RefreshList()
        {
            var statusList = PackageStatus.All();
            var localFiles = Directory.GetFiles(App.PackagesLocation, App.PackageExtensionSearch);
            foreach (var localFile in localFiles)
            {
                try
                {
                    var json = File.ReadAllText(localFile);
                    var package = ParsePackage(json);
                    if (package == null) continue;
                    var p = packages.FirstOrDefault(d => d.UserKey == package.UserKey);
                    var localFileName = new FileInfo(localFile).Name;
                    if (p != null && statusList.ContainsKey(localFileName))
                        p.Status = statusList[localFileName];
                }
                catch (Exception ex)
                {
                    RavenLog.Error(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Does the same as a timer tick. While a check is running it only sets
        /// ShowFindingPackages.
        /// </summary>
        public void CheckForUpdates()
        {
            DoCheck();
        }

        /// <summary>
        /// Copying the handler first means an unsubscribe between the null test and the call cannot
        /// leave a null delegate.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The command parameter is ignored, and a failed shutdown is only logged.
        /// </summary>
        private static void OnRequestShutdown(object obj)
        {
            try
            {
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                RavenLog.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Starts a background check unless one is already running. A worker exists only during a
        /// run, so each run gets a new worker and attaches its three handlers once. The step order
        /// matters: the list is first loaded from disk, then the fresh config resets the root
        /// folder, recalls are removed before new packages arrive, and the list is reloaded before
        /// icons and installers look up entries in it.
        /// </summary>
        private void DoCheck()
        {
            ShowFindingPackages = true;
            backgroundWorker = backgroundWorker ?? new BackgroundWorker()
            {
                WorkerReportsProgress = true,
            };
            if (backgroundWorker.IsBusy) return;

            Dictionary<string, string> statusBefore = null;
            backgroundWorker.DoWork += (s, eventArgs) =>
            {
                statusBefore = PackageStatus.All();
                SetPrimaryRootFolder();
                LoadLocalPackages();
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    DownloadConfig();
                    SetPrimaryRootFolder();
                    DoCheckRecalledPackages();
                    DownloadPackages();
                    LoadLocalPackages();
                    DownloadImages();
                    DownloadInstallers();
                    DoCheckSelfUpdate();
                }
            };
            // BackgroundWorker raises this on the thread that called RunWorkerAsync when that
            // thread has a synchronization context, as the WPF UI thread does.
            backgroundWorker.ProgressChanged += (ps, pe) =>
            {
                var p = packages.FirstOrDefault(p1 => p1.UserKey == pe.UserState.ToString());
                if (p != null) p.Status = string.Format("downloading {0}%", pe.ProgressPercentage);
            };
            backgroundWorker.RunWorkerCompleted += (ws, we) =>
            {
                // Clearing the field before a possible repeat DoCheck makes the repeat create a
                // new worker instead of adding second handlers to this one.
                if (backgroundWorker != null)
                {
                    backgroundWorker.Dispose();
                    backgroundWorker = null;
                }
                ShowFindingPackages = false;
                if (we.Error != null) RavenLog.Error(we.Error.ToString());

                // check again while any package is still pending and this check changed a status
                var statusList = PackageStatus.All();
                // Except compares key/value pairs. For example, before {a: pending} and after {a:
                // click to install, b: pending} starts another check at once. If nothing changed,
                // as after a failed download, the next timer tick tries again.
                if (statusList.ContainsValue("pending") && (statusList.Count != statusBefore.Count || statusList.Except(statusBefore).Any()))
                {
                    DoCheck();
                    return;
                }

                if (statusList.Count <= 0)
                    ShowNoUpdatesAvailable = true;
            };
            backgroundWorker.RunWorkerAsync();
        }

        private void SetPrimaryRootFolder()
        {
            Settings.Default.PrimaryRoot = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), Settings.Default.Username);
            if (!File.Exists(App.RavenUpdateConfigLocation))
                return;
            var configJson = File.ReadAllText(App.RavenUpdateConfigLocation);
            if (!string.IsNullOrEmpty(configJson))
                try
                {
                    var obj = JsonConvert.DeserializeObject<Dictionary<string, string>>(configJson);
                    if (obj != null && obj.ContainsKey("primaryRoot"))
                    {
                        var primaryRoot = obj["primaryRoot"];
                        if (Directory.Exists(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), primaryRoot)))
                            Settings.Default.PrimaryRoot = primaryRoot;
                    }
                }
                catch (Exception ex)
                {
                    RavenLog.Error(ex.ToString());
                }
        }

        /// <summary>
        /// Reads a version from each file name in the self-update folder. "RavenUpdate_1_4_12.exe"
        /// becomes the parts RavenUpdate, 1, 4, 12, which give 1.4.12. Names with fewer than four
        /// parts are skipped. The running assembly's revision is ignored. The first newer entry in
        /// listing order is taken, which is not necessarily the highest version.
        /// </summary>
        private void DoCheckSelfUpdate()
        {
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

            using (var ftp = new Ftp())
            {
                ftp.Connect(App.FtpDns);
                ftp.Login("support", "<omitted>");

                var itemList = ftp.GetList(App.RemoteSelfUpdateLocation);
                foreach (var ftpItem in itemList)
                {
                    var parts = ftpItem.Name.Substring(0, ftpItem.Name.IndexOf('.')).Split('_');
                    if (parts.Length <= 3) continue;
                    var major = int.Parse(parts[1]);
                    var minor = int.Parse(parts[2]);
                    var build = int.Parse(parts[3]);
                    if (new Version(major, minor, build) > new Version(currentVersion.Major, currentVersion.Minor, currentVersion.Build))
                    {
                        ftp.Download(App.RemoteSelfUpdateLocation + "//" + ftpItem.Name, App.SelfUpdateLocation + "\\RavenUpdate.exe");
                        var batPath = App.SelfUpdateLocation + "\\selfupdate.bat";
                        if (File.Exists(batPath))
                            Process.Start(batPath);
                        // selfupdate.bat ends this process and copies RavenUpdate.exe, so no second
                        // download may write to it meanwhile.
                        break;
                    }
                }

                ftp.Close();
            }
        }

        /// <summary>
        /// Goes through every entry in the status store, including installed ones. Each icon
        /// missing locally is fetched over its own FTP session, and a listed package's Icon is then
        /// pointed at the local file if that file now exists.
        /// </summary>
        private void DownloadImages()
        {
            foreach (var statusPair in PackageStatus.All())
            {
                var localFile = Path.Combine(App.PackagesLocation, statusPair.Key);
                var json = File.ReadAllText(localFile);
                var package = ParsePackage(json);

                if (package == null) continue;
                var iconFile = Path.Combine(App.IconsLocation, package.Icon);
                if (!File.Exists(iconFile))
                {
                    using (var ftp = new Ftp())
                    {
                        ftp.Connect(App.FtpDns);
                        ftp.Login("support", "<omitted>");
                        ftp.Download(Path.Combine(App.RemoteIconsLocation, package.Icon), Path.Combine(App.IconsLocation, package.Icon));
                        ftp.Close();
                    }
                }

                var p = packages.FirstOrDefault(p1 => p1.UserKey == package.UserKey);
                var icon = Path.Combine(App.IconsLocation, package.Icon);
                if (p != null && File.Exists(icon)) p.Icon = icon;
            }
        }

        /// <summary>
        /// A timer tick, raised on the dispatcher thread that created the timer.
        /// </summary>
        private void OnCheckForUpdates(object sender, EventArgs e)
        {
            DoCheck();
        }

        /// <summary>
        /// Returns null when the JSON does not parse, after logging the error. Every caller skips a
        /// null package.
        /// </summary>
        private Package ParsePackage(string json)
        {
            try { return JsonConvert.DeserializeObject<Package>(json); }
            catch (Exception ex) { RavenLog.Error(ex.ToString()); }
            return null;
        }
    }
}
