/*
 * Shows the status of a set of services in a WPF window and lets the user start, stop or restart
 * them all together or one at a time. A DispatcherTimer polls ServiceManager every three seconds,
 * rebinds the service list, colours the status bar and rewrites the local server URL. Each button
 * handler runs its ServiceManager call on a thread pool thread, then logs the outcome, shows any
 * error in a message box and refreshes. The shared _isOperationInProgress flag keeps operations
 * from overlapping and pauses polling while one runs. Links open the server in a browser, open the
 * settings dialog or run an update check whose versions are compared by IsNewerVersion.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OutputBooksCommon;
using OutputBooksManager.Services;

namespace OutputBooksManager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Polls service status every three seconds; it is created in the constructor and stopped
        /// in OnClosed so that no tick touches the window after it closes.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;
        private readonly AppConfig _config;
        private readonly VersionInfo _versionInfo;
        private readonly AppLogger _logger;
        /// <summary>
        /// Set while a start, stop or restart is running. Every reader and writer runs on the UI
        /// thread (button clicks, DispatcherTimer ticks and await continuations), so a plain bool
        /// is enough. It makes new operations return early and skips timer refreshes that would
        /// overwrite the in-progress status text.
        /// </summary>
        private bool _isOperationInProgress;

        public MainWindow()
        {
            InitializeComponent();

            // Config and version info must be loaded before InitializeUI, which reads the port and
            // version. The logger must exist before RefreshServiceStatus, which logs its failures.
            _config = AppConfig.Load();
            _versionInfo = VersionInfo.Load();
            _logger = new AppLogger("manager.log");

            InitializeUI();

            // Show dev mode indicator if applicable
            if (App.IsDevMode)
            {
                DevModeLabel.Visibility = Visibility.Visible;
                Title = "Output Books Server Manager [DEV]";
            }

            // Set up status timer
            _statusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            _statusTimer.Tick += StatusTimer_Tick;
            _statusTimer.Start();

            // Initial status check
            RefreshServiceStatus();
        }

        private void InitializeUI()
        {
            VersionText.Text = "v" + _versionInfo.Version;
            var serverUrl = $"http://127.0.0.1:{_config.Port}";
            ServerUrlText.Text = serverUrl;

            // Load logo image
            LoadLogoImage();
        }

        private void LoadLogoImage()
        {
            // The packed-resource fallback is tried only when the file is absent. An exception
            // while loading an existing file goes straight to the catch and leaves the placeholder
            // showing.
            try
            {
                // Try to load from Resources folder
                var logoPath = System.IO.Path.Combine(AppPaths.RootDir, "Resources", "outputbooks-logo.png");
                // A file in the Resources folder under AppPaths.RootDir takes priority over the
                // copy packed into the assembly.
                if (System.IO.File.Exists(logoPath))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(logoPath, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, so the stream is not held open
                    // afterwards; Freeze makes the image immutable and usable from any thread.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    LogoImage.Source = bitmap;
                    LogoImage.Visibility = Visibility.Visible;
                    LogoPlaceholder.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Try embedded resource
                    var embeddedImage = new BitmapImage(new Uri("pack://application:,,,/Resources/outputbooks-logo.png", UriKind.Absolute));
                    embeddedImage.Freeze();
                    LogoImage.Source = embeddedImage;
                    LogoImage.Visibility = Visibility.Visible;
                    LogoPlaceholder.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                // Logo not available, keep placeholder
                LogoImage.Visibility = Visibility.Collapsed;
                LogoPlaceholder.Visibility = Visibility.Visible;
            }
        }

        private void StatusTimer_Tick(object? sender, EventArgs e)
        {
            // Skipping the refresh while an operation runs keeps its status text visible; the
            // handler's finally block refreshes once the operation ends.
            if (!_isOperationInProgress)
            {
                RefreshServiceStatus();
            }
        }

        private void RefreshServiceStatus()
        {
            // Any exception here is only logged, so the list and the status bar keep whatever they
            // last showed.
            try
            {
                var statuses = ServiceManager.GetAllServiceStatuses();
                ServicesList.ItemsSource = statuses;

                // Update status bar
                var allRunning = statuses.All(s => s.IsRunning);
                var anyRunning = statuses.Any(s => s.IsRunning);
                // All is true and Any is false on an empty list, so with no services the bar reads
                // Active. With three services of which one runs, allRunning is false and
                // anyRunning is true, which gives Partially Active.
                UpdateStatusBar(allRunning, anyRunning);
                UpdateServerUrlVisibility(anyRunning);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to refresh service status", ex);
            }
        }

        private void UpdateStatusBar(bool allRunning, bool anyRunning)
        {
            // Each state gets its own fixed background colour; the Partially Active colour is the
            // same one the operation handlers show while work is in progress.
            if (allRunning)
            {
                StatusBar.Background = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
                StatusBarText.Text = "Active";
            }
            else if (anyRunning)
            {
                StatusBar.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
                StatusBarText.Text = "Partially Active";
            }
            else
            {
                StatusBar.Background = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
                StatusBarText.Text = "Stopped";
            }
        }

        private void UpdateServerUrlVisibility(bool anyRunning)
        {
            // Rebuilt from _config.Port on every refresh, so a change to Port on the shared config
            // object appears within one timer tick.
            var serverUrl = anyRunning
                ? $"http://127.0.0.1:{_config.Port}"
                : $"http://127.0.0.1:{_config.Port}";

            ServerUrlText.Text = serverUrl;
        }

        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // The whole-set and single-service handlers share this guard, so a second click while
            // any operation runs is ignored.
            if (_isOperationInProgress) return;
            _isOperationInProgress = true;

            // Both buttons are disabled for the duration and are re-enabled in finally, whatever
            // the outcome.
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = false;
            StatusBarText.Text = "Starting services...";
            StatusBar.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));

            try
            {
                // Task.Run keeps the window responsive during the call. The await resumes on the
                // UI thread, where the controls and the flag may be touched.
                await Task.Run(() => ServiceManager.StartAll());

                _logger.Log("All services started successfully.");
                // The browser opens only after StartAll returns without throwing.
                OpenServerInBrowser();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to start services", ex);
                MessageBox.Show($"Failed to start one or more services:\n\n{ex.Message}",
                    "Error Starting Services", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Clearing the flag lets timer ticks resume, and the direct refresh replaces the
                // in-progress text at once.
                _isOperationInProgress = false;
                StartButton.IsEnabled = true;
                StopButton.IsEnabled = true;
                RefreshServiceStatus();
            }
        }

        private void OpenServerInBrowser()
        {
            var serverUrl = $"http://127.0.0.1:{_config.Port}";
            try
            {
                // UseShellExecute hands the URL to the shell so that it opens in the default
                // browser; without it, Process.Start would try to run the URL as an executable.
                // Failures are only logged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = serverUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to open browser at {serverUrl}", ex);
            }
        }

        private async void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress) return;
            _isOperationInProgress = true;

            StartButton.IsEnabled = false;
            StopButton.IsEnabled = false;
            StatusBarText.Text = "Stopping services...";
            StatusBar.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));

            try
            {
                // Stop-all opens nothing afterwards; the outcome is reported only through the log,
                // a message box on failure and the refreshed status.
                await Task.Run(() => ServiceManager.StopAll());

                _logger.Log("All services stopped successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to stop services", ex);
                MessageBox.Show($"Failed to stop one or more services:\n\n{ex.Message}",
                    "Error Stopping Services", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isOperationInProgress = false;
                StartButton.IsEnabled = true;
                StopButton.IsEnabled = true;
                RefreshServiceStatus();
            }
        }

        private async void ServiceStart_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress) return;
            // The service name comes from the button's Tag. If the sender is not a Button or the
            // Tag is not a string, the click does nothing and the flag is never set.
            if (sender is Button btn && btn.Tag is string serviceName)
            {
                // Unlike the whole-set handlers, this does not disable the Start and Stop buttons,
                // but clicks on them still return early because the flag is set.
                _isOperationInProgress = true;
                StatusBarText.Text = "Starting service...";
                StatusBar.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));

                try
                {
                    await Task.Run(() => ServiceManager.StartService(serviceName, 30));
                    _logger.Log($"Service started: {serviceName}");
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to start service: {serviceName}", ex);
                    MessageBox.Show($"Failed to start {serviceName}:\n\n{ex.Message}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    _isOperationInProgress = false;
                    RefreshServiceStatus();
                }
            }
        }

        private async void ServiceStop_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress) return;
            if (sender is Button btn && btn.Tag is string serviceName)
            {
                _isOperationInProgress = true;
                StatusBarText.Text = "Stopping service...";
                StatusBar.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));

                try
                {
                    await Task.Run(() => ServiceManager.StopService(serviceName, 30));
                    _logger.Log($"Service stopped: {serviceName}");
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to stop service: {serviceName}", ex);
                    MessageBox.Show($"Failed to stop {serviceName}:\n\n{ex.Message}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    _isOperationInProgress = false;
                    RefreshServiceStatus();
                }
            }
        }

        private async void ServiceRestart_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress) return;
            if (sender is Button btn && btn.Tag is string serviceName)
            {
                _isOperationInProgress = true;
                StatusBarText.Text = "Restarting service...";
                StatusBar.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));

                try
                {
                    // Restart is a single ServiceManager call; logging, error display and refresh
                    // follow the same pattern as the start and stop handlers.
                    await Task.Run(() => ServiceManager.RestartService(serviceName, 30));
                    _logger.Log($"Service restarted: {serviceName}");
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to restart service: {serviceName}", ex);
                    MessageBox.Show($"Failed to restart {serviceName}:\n\n{ex.Message}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    _isOperationInProgress = false;
                    RefreshServiceStatus();
                }
            }
        }

        private void ServerUrlLink_Click(object sender, RoutedEventArgs e)
        {
            var serverUrl = $"http://127.0.0.1:{_config.Port}";
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = serverUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to open server URL in browser", ex);
            }
        }

        private void SettingsLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog receives the same AppConfig instance this window uses. Owner keeps it
                // in front of this window, and ShowDialog blocks until it closes.
                var settingsWindow = new SettingsWindow(_config);
                settingsWindow.Owner = this;
                settingsWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to open settings window", ex);
                MessageBox.Show($"Failed to open settings:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Not guarded by _isOperationInProgress, so an update check can run while a service
        /// operation is in progress.
        /// </summary>
        private async void CheckUpdateLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var updateInfo = await UpdateChecker.CheckForUpdateAsync("https://api.updates.example/version/check");

                // A null result is reported as a connection problem, separately from an exception,
                // which reaches the catch below.
                if (updateInfo == null)
                {
                    MessageBox.Show("Unable to check for updates. Please check your internet connection.",
                        "Update Check", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A null LatestVersion, or one that is not newer than the current version, falls
                // through to the latest-version message.
                if (updateInfo.LatestVersion != null &&
                    IsNewerVersion(updateInfo.LatestVersion, _versionInfo.Version))
                {
                    var result = MessageBox.Show(
                        $"A new version ({updateInfo.LatestVersion}) is available.\n\n" +
                        $"Current version: {_versionInfo.Version}\n\n" +
                        (updateInfo.ReleaseNotes != null ? $"Release notes:\n{updateInfo.ReleaseNotes}\n\n" : "") +
                        "Would you like to download the update?",
                        "Update Available",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    // The update link opens only when the user answers Yes and UpdateUrl parses as
                    // an absolute http or https URI; otherwise nothing further happens.
                    if (result == MessageBoxResult.Yes && updateInfo.UpdateUrl != null &&
                        Uri.TryCreate(updateInfo.UpdateUrl, UriKind.Absolute, out var updateUri) &&
                        (updateUri.Scheme == Uri.UriSchemeHttps || updateUri.Scheme == Uri.UriSchemeHttp))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = updateUri.AbsoluteUri,
                            UseShellExecute = true
                        });
                    }
                }
                else
                {
                    MessageBox.Show("You are running the latest version (" + _versionInfo.Version + ").",
                        "No Update Available", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to check for updates", ex);
                MessageBox.Show("Failed to check for updates. Please try again later.",
                    "Update Check Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Compares as System.Version when both strings parse, so "1.10.0" beats "1.9.0". If either
        /// string fails to parse, such as "1.2.0-beta", it falls back to a case-insensitive ordinal
        /// comparison, character by character. Against "1.1.0" the strings first differ at the
        /// third character, where '2' is greater than '1', so the result is true.
        /// </summary>
        private static bool IsNewerVersion(string latest, string current)
        {
            if (Version.TryParse(latest, out var latestVersion) && Version.TryParse(current, out var currentVersion))
                return latestVersion > currentVersion;
            return string.Compare(latest, current, StringComparison.OrdinalIgnoreCase) > 0;
        }

        protected override void OnClosed(EventArgs e)
        {
            _statusTimer.Stop();
            base.OnClosed(e);
        }
    }
}
