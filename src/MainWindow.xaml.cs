/*
 * Hosts the updater window and its tray icon, and holds back use until FTP credentials are stored.
 * The constructor binds a MainViewModel and calls LoginComplete at once when a username and a
 * decryptable password are already saved; otherwise SetupMain, run after the first render, shows
 * the login grid. Saving credentials first tries an FTP connect and login on a background worker
 * and stores them only if that succeeds. Closing hides the window instead of ending the app, and
 * touch handlers open and close the on-screen keyboard for text boxes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Limilabs.FTP.Client;
using RavenUpdater.Infrastructure;
using RavenUpdater.ViewModel;

namespace RavenUpdater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Created once in the constructor and also set as the DataContext, which App.RunUpdates
        /// reads back to refresh the list.
        /// </summary>
        private readonly MainViewModel mainViewModel;

        public MainWindow()
        {
            InitializeComponent();
            mainViewModel = new MainViewModel();
            DataContext = mainViewModel;
            ContentRendered += SetupMain;
            TaskbarIconNotification.ToolTipText = App.Title;
            // The icon is otherwise made when the window loads, and a window started hidden never does.
            TaskbarIconNotification.ForceCreate(false);

            // App.Password is null when the stored value doesn't decrypt, so only a usable saved
            // login skips the login grid.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.Username) &&
                !string.IsNullOrEmpty(App.Password))
            {
                mainViewModel.LoginComplete();
            }
        }

        /// <summary>
        /// Used by the tray icon and by App when another launch asks for the window. A hidden or
        /// minimized window is first shown and restored, since activating it alone would not make
        /// it visible.
        /// </summary>
        public void BringToForeground()
        {
            if (WindowState == WindowState.Minimized || Visibility != Visibility.Visible)
            {
                Show();
                WindowState = WindowState.Normal;
            }

            //According to some sources these steps gurantee that an app will be brought to foreground.
            Activate();
            // Setting Topmost and clearing it right away lifts the window above others without
            // leaving it pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>
        /// Cancelling the close and hiding instead keeps the app and its tray icon running; the
        /// window comes back through BringToForeground.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Hide();
            e.Cancel = true;

            base.OnClosing(e);
        }

        /// <summary>
        /// Registered for every TextBox in SetupMain, so leaving any text box ends the touch
        /// keyboard process; the break stops after the first process named TabTip.
        /// </summary>
        private static void OnLostTbFocus(object sender, RoutedEventArgs e)
        {
            var processes = Process.GetProcesses().Where(process => process.ProcessName == "TabTip");
            foreach (var process in processes)
            {
                process.Kill();
                break;
            }
        }

        /// <summary>
        /// Starts the Windows touch keyboard when a text box is touched, and only if its executable
        /// is at this fixed path.
        /// </summary>
        private static void OnTouchTb(object sender, RoutedEventArgs e)
        {
            if (File.Exists(@"C:\Program Files\Common Files\microsoft shared\ink\tabtip.exe"))
            {
                Process.Start(@"C:\Program Files\Common Files\microsoft shared\ink\tabtip.exe");
            }
        }

        /// <summary>
        /// Receives clicks bubbled from every button in the window. Only the list header button is
        /// acted on, and marking that click handled stops it from bubbling further.
        /// </summary>
        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as Button;
            if (button != null && button.Name == "ButtonListboxHeader")
            {
                mainViewModel.CheckForUpdates();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Disables the login fields and shows the progress bar while the check runs, and puts them
        /// back in every outcome.
        /// </summary>
        private void SaveCredentialsOnButtonClick(object sender, RoutedEventArgs e)
        {
            ButtonSaveCredentials.IsEnabled = false;
            TextBoxUserName.IsEnabled = false;
            PasswordBoxPassword.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;

            using (var bw = new BackgroundWorker())
            {
                // Read here on the UI thread, since the worker can't touch the controls.
                var username = TextBoxUserName.Text;
                var password = PasswordBoxPassword.Password;
                // Success means a connect and login that throw nothing; any exception ends up in
                // completedArgs.Error.
                bw.DoWork += (worker, doWorkArgs) =>
                {
                    using (var ftp = new Ftp())
                    {
                        ftp.Connect(App.FtpDns);
                        ftp.Login(username, password);
                        ftp.Close();
                    }
                };

                // Runs back on the UI thread, so it can update controls and show a message box.
                bw.RunWorkerCompleted += (worker, completedArgs) =>
                {
                    if (completedArgs.Error != null)
                    {
                        string message;
                        var ex = completedArgs.Error as FtpException;
                        if (ex != null)
                        {
                            message = ex.Message;
                            // This one host-lookup message is reworded; other FTP errors show as
                            // given, and errors of other types show their full text.
                            if (ex.Message == @"No such host is known")
                            {
                                message = "Cannot reach server. Verify you have an internet connection.";
                            }
                        }
                        else
                        {
                            message = completedArgs.Error.ToString();
                        }

                        MessageBox.Show(this, message, "Login Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        RavenLog.Error(message);
                    }
                    else
                    {
                        // Credentials are stored only after a successful login, with the password
                        // encrypted through App.Password.
                        Properties.Settings.Default.Username = username;
                        App.Password = password;
                        Properties.Settings.Default.Save();

                        GridLogin.Visibility = Visibility.Collapsed;
                        mainViewModel.LoginComplete();
                    }
                    
                    ButtonSaveCredentials.IsEnabled = true;
                    TextBoxUserName.IsEnabled = true;
                    PasswordBoxPassword.IsEnabled = true;
                    ProgressBar.Visibility = Visibility.Collapsed;
                };
                bw.RunWorkerAsync();
            }
        }

        private void SetupMain(object sender, System.EventArgs eventArgs)
        {
            Title = App.Title;
            if (string.IsNullOrEmpty(Properties.Settings.Default.Username) ||
                string.IsNullOrEmpty(App.Password))
            {
                GridLogin.Visibility = Visibility.Visible;
                TextBoxUserName.Focus();
                // Stays disabled until both fields hold text, which the key-up handlers check.
                ButtonSaveCredentials.IsEnabled = false;
            }

            // Setup touch enabled keyboard
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnButtonClick));
            // Class handlers apply to every TextBox in the application, not just this window's.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.TouchUpEvent, new RoutedEventHandler(OnTouchTb));
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.LostFocusEvent, new RoutedEventHandler(OnLostTbFocus));
        }

        private void TrayIconOnDoubleClick(object sender, RoutedEventArgs e)
        {
            BringToForeground();
        }

        private void ValidatePasswordOnKeyUp(object sender, KeyEventArgs e)
        {
            // Both key-up handlers apply the same rule, so typing in either field re-evaluates it.
            ButtonSaveCredentials.IsEnabled = TextBoxUserName.Text.Length > 0 && PasswordBoxPassword.Password.Length > 0;
        }

        private void ValidateUsernameOnKeyUp(object sender, KeyEventArgs e)
        {
            ButtonSaveCredentials.IsEnabled = TextBoxUserName.Text.Length > 0 && PasswordBoxPassword.Password.Length > 0;
        }
    }
}
