/*
 * A dialog that edits the caller's AppConfig in place. The constructor copies the port, database
 * and backup fields into the controls. Save first checks that both ports parse, then writes the
 * controls back onto the same object, persists it with Save, and closes with DialogResult true.
 * Until both ports parse, the object is not changed at all.
 */
using System.Windows;
using OutputBooksCommon;

namespace OutputBooksManager
{
    public partial class SettingsWindow : Window
    {
        // The values the scheduler matches when it builds the default-backup job.
        private static readonly string[] BackupSchedules =
        {
            "Disabled", "Every3Hr", "Every4Hr", "Every6Hr", "Every12Hr", "EveryDay", "EveryWeek", "EveryMonth"
        };

        /// <summary>
        /// The caller's instance, not a copy, so a successful save is visible to the caller without
        /// reloading.
        /// </summary>
        private readonly AppConfig _config;

        public SettingsWindow(AppConfig config)
        {
            InitializeComponent();
            _config = config;

            PortBox.Text = config.Port.ToString();
            MariaDbPortBox.Text = config.MariaDbPort.ToString();
            DatabaseNameBox.Text = config.DatabaseName;
            DatabaseUserBox.Text = config.DatabaseUser;
            DatabasePasswordBox.Password = config.DatabasePassword;

            BackupScheduleBox.ItemsSource = BackupSchedules;
            // If the stored schedule is not one of BackupSchedules, no item is selected.
            BackupScheduleBox.SelectedItem = config.BackupSchedule;
            BackupTimeBox.Text = config.BackupTime;
            LocalBackupCheckBox.IsChecked = config.LocalBackupEnabled;
            BackupPath1Box.Text = config.BackupPath1;
            BackupPath2Box.Text = config.BackupPath2;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is written unless both ports parse, so a typo never reaches the config file.
            if (!int.TryParse(PortBox.Text.Trim(), out var port) ||
                !int.TryParse(MariaDbPortBox.Text.Trim(), out var mariaDbPort))
            {
                MessageBox.Show("Port and MariaDB Port must be numbers.",
                    "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _config.Port = port;
            _config.MariaDbPort = mariaDbPort;
            _config.DatabaseName = DatabaseNameBox.Text.Trim();
            _config.DatabaseUser = DatabaseUserBox.Text.Trim();
            // The password is stored exactly as typed and is not trimmed like the other text
            // fields, so leading or trailing spaces are kept.
            _config.DatabasePassword = DatabasePasswordBox.Password;

            // The value is only overwritten when an item is selected, so a stored schedule outside
            // the list survives a save unchanged.
            if (BackupScheduleBox.SelectedItem is string schedule)
                _config.BackupSchedule = schedule;
            _config.BackupTime = BackupTimeBox.Text.Trim();
            // IsChecked is nullable; comparing with true maps null to false.
            _config.LocalBackupEnabled = LocalBackupCheckBox.IsChecked == true;
            _config.BackupPath1 = BackupPath1Box.Text.Trim();
            _config.BackupPath2 = BackupPath2Box.Text.Trim();

            _config.Save();
            // Setting DialogResult closes a window opened with ShowDialog and hands true back to
            // the caller.
            DialogResult = true;
        }
    }
}
