/*
 * Represents one update package in the WPF list, whose Status text drives the icon, the button
 * label and the installed flag, each raised as a change whenever Status changes. The install
 * command checks the edition and the installer file, runs the installer with its switches and
 * waits for it to exit. It then records the package as installed in the shared status file, keyed
 * by LocalFileName.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RavenUpdater.Annotations;
using RavenUpdater.Infrastructure;
using RavenUpdater.Infrastructure.Commands;

namespace RavenUpdater.Model
{
    public class Package : INotifyPropertyChanged
    {
        private string icon;
        private string status;

        public Package()
        {
            InstallCommand = new RelayCommand(InstallExe);
        }

        public Package Dependency { get; set; }
        public string Description { get; set; }

        public string Icon
        {
            get { return icon; }
            set
            {
                icon = value;
                OnPropertyChanged("Icon");
            }
        }

        public RelayCommand InstallCommand { get; set; }

        /// <summary>
        /// Any status starting with installed counts here, while StatusUi swaps only the exact text
        /// installed for reinstall.
        /// </summary>
        public bool IsInstalled
        {
            get { return Status != null && Status.StartsWith("installed"); }
        }

        public string LocalFileName { get; set; }
        public string Name { get; set; }
        public string Released { get; set; }

        /// <summary>
        /// Released text that is null or does not parse gives DateTime.MinValue, and parsed values
        /// drop their time of day.
        /// </summary>
        public DateTime ReleasedDate
        {
            get
            {
                DateTime releasedDate;
                if (!DateTime.TryParse(Released, out releasedDate))
                {
                    return DateTime.MinValue.Date;
                }
                return releasedDate.Date;
            }
        }

        public string Status
        {
            get { return status; }
            set
            {
                // Setting the same text raises nothing; a real change also notifies the properties
                // computed from Status so bindings refresh.
                if (status != value)
                {
                    status = value;
                    OnPropertyChanged("Status");
                    OnPropertyChanged("IsInstalled");
                    OnPropertyChanged("StatusIcon");
                    OnPropertyChanged("StatusUi");
                }
            }
        }

        public string StatusUi
        {
            get { return status == PackageStatus.InstalledName ? "reinstall" : status; }
        }

        /// <summary>
        /// Checks go by prefix, and any unrecognised text falls back to the pending icon.
        /// </summary>
        public ImageSource StatusIcon
        {
            get
            {
                if (status.StartsWith(PackageStatus.PendingName))
                {
                    return (ImageSource)App.Current.Resources["PendingIcon"];
                }
                if (status.StartsWith(PackageStatus.DownloadName))
                {
                    return (ImageSource)App.Current.Resources["DownloadingIcon"];
                }
                if (status.StartsWith(PackageStatus.ClickToInstallName))
                {
                    return (ImageSource)App.Current.Resources["ClickToInstalIcon"];
                }
                if (status.StartsWith(PackageStatus.InstalledName))
                {
                    return (ImageSource)App.Current.Resources["InstalledIcon"];
                }
                if (status.StartsWith(PackageStatus.FileNotFoundName))
                {
                    return (ImageSource)App.Current.Resources["FileNotFoundIcon"];
                }
                return (ImageSource)App.Current.Resources["PendingIcon"];
            }
        }

        public string Switches { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Joins the four values with no separator.
        /// </summary>
        public string UserKey { get { return Name + Version + Released + Url; } }
        public string Version { get; set; }

        /// <summary>
        /// Only a package already present in the status file is updated; otherwise Status and the
        /// file are left as they were. The file is read fresh, so entries written for other
        /// packages are kept.
        /// </summary>
        public void MarkAsInstalled()
        {
            var allPackages = PackageStatus.All();

            if (allPackages.ContainsKey(LocalFileName))
            {
                allPackages[LocalFileName] = PackageStatus.InstalledName;
                Status = PackageStatus.InstalledName;
                PackageStatus.Save(allPackages);
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Primary and beta packages are recognised by those words in LocalFileName. Any other
        /// package takes its edition letter the same way PackageStatus.Save does, but here always
        /// under the system drive root.
        /// </summary>
        private void InstallExe(object obj)
        {
            bool isPrimary = LocalFileName.Contains("primary");
            bool isBeta = LocalFileName.Contains("beta");

            bool exists = false;
            if (!isPrimary && !isBeta)
            {
                var letter = LocalFileName.Split('_').LastOrDefault();

                if (!string.IsNullOrEmpty(letter))
                {
                    letter = letter.Split('.').FirstOrDefault();

                    if (!string.IsNullOrEmpty(letter))
                    {
                        var dir = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), letter);
                        exists = Directory.Exists(dir);
                    }
                }
            }

            // True when the package targets an edition that the App flags report as not installed;
            // for primary and beta packages exists stays false, so such a package returns early.
            bool editionNotInstalled = (isPrimary && !App.IsPrimaryInstalled) || (isBeta && !App.IsBetaInstalled);

            // Returns without running anything in that case, when Status is neither click to
            // install nor installed, or when the installer file is absent under
            // App.InstallersLocation.
            if (editionNotInstalled && !exists || ((Status != PackageStatus.ClickToInstallName && Status != PackageStatus.InstalledName) || !File.Exists(Path.Combine(App.InstallersLocation, Url))))
            {
                return;
            }

            Process[] processes = Process.GetProcessesByName("Wh2");
            if (processes.Length > 0)
            {
                RavenLog.Error("Please close wheelhouse before installing any updates.");
                MessageBox.Show("Please close wheelhouse before installing any updates.");
                return;
            }

            using (var proc = new Process())
            {
                proc.StartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(App.InstallersLocation, Url.Replace("/", "\\")),
                    // Without Switches the installer gets /auto.
                    Arguments = string.IsNullOrEmpty(Switches) ? "/auto" : Switches,
                    UseShellExecute = false
                };
                proc.Start();
                // Blocks the calling thread until the installer exits, so MarkAsInstalled runs
                // only after it finishes, whatever its exit code.
                proc.WaitForExit();
                MarkAsInstalled();
            }
        }

        #endregion
    }
}
