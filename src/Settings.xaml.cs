/*
 * Provides the settings dialog. When opened it loads the stored application settings into its
 * controls. On OK it copies them back, updates the per-user Run registry entry and asks MainWindow
 * to persist them. It also builds a language menu from MainWindow.Languages and keeps its
 * checkmarks in sync through MainWindow.LanguageChanged while the dialog is open. Advertising,
 * player, process count and stream writer count require App.Auth to report activation; otherwise
 * the control is reset, the auth form opens and the dialog closes. A whole per-user config file
 * can be exported, or imported over the current one.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace MelvoRio
{
    /// <summary>
    ///     Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        public Settings()
        {
            InitializeComponent();
            // Controls are filled from stored settings first, so the activation checks below can
            // override what was loaded.
            displayConfiguration();

            // Subscribe to the event that is triggered when the app culture changes, until the
            // dialog closes
            MainWindow.LanguageChanged += LanguageChanged;
            // LanguageChanged is a static event on MainWindow. Without this removal on Closed, the
            // closed dialog would stay referenced and would keep handling the event.
            Closed += (sender, e) => MainWindow.LanguageChanged -= LanguageChanged;

            // Tag Strings
            var cultureInfo = MainWindow.Language;

            // Clearing the list means the menu holds only the cultures listed now. Each item
            // stores its CultureInfo in Tag, and both language handlers read it back from there.
            lang_cb.Items.Clear();
            foreach (var culture in MainWindow.Languages)
            {
                var menuLang = new MenuItem
                {
                    Header = culture.DisplayName,
                    Tag = culture,
                    IsChecked = culture.Equals(cultureInfo)
                };
                menuLang.Click += ChangeLanguageClick;
                lang_cb.Items.Add(menuLang);
            }

            // Without activation the advertising option is disabled and the activate button is
            // visible. With activation that button collapses.
            bool isAuth = App.Auth.isAuth();

            settingsStructureAdv.IsEnabled = isAuth;
            activate_now.Visibility = isAuth == true ? Visibility.Collapsed : Visibility.Visible;
        }


        /// <summary>
        /// Recomputes every checkmark from MainWindow.Language, so only items whose culture equals
        /// the current one end up checked.
        /// </summary>
        private void LanguageChanged(object sender, EventArgs e)
        {
            // Tag Strings
            var cultureInfo = MainWindow.Language;

            foreach (MenuItem menuItem in lang_cb.Items)
            {
                var culture = menuItem.Tag as CultureInfo;
                menuItem.IsChecked = culture != null && culture.Equals(cultureInfo);
            }
        }

        /// <summary>
        /// Ignores a sender that is not a menu item or whose Tag holds no CultureInfo.
        /// </summary>
        private void ChangeLanguageClick(object sender, EventArgs e)
        {
            var mi = sender as MenuItem;
            if (mi != null)
            {
                var lang = mi.Tag as CultureInfo;
                if (lang != null)
                {
                    MainWindow.Language = lang;
                }
            }
        }


        /// <summary>
        /// Copies every control into the stored settings and then persists them. The count fields
        /// fall back to a number when they lose focus; a ping field that holds no number keeps its
        /// stored value.
        /// </summary>
        private void saveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            int number;
            MelvoRio.Properties.Settings.Default.programAutostart = settingsAutostartProgram.IsChecked.Value;
            MelvoRio.Properties.Settings.Default.isActiveAdv = settingsStructureAdv.IsChecked.Value;
            MelvoRio.Properties.Settings.Default.isActivePlayer = settingsStructurePlayer.IsChecked.Value;
            MelvoRio.Properties.Settings.Default.isActiveRTMP = settingsStructureRTMP.IsChecked.Value;
            // Convert.ToByte throws on non-numeric text or on a value above 255, and nothing here
            // catches it. The KeyUp handlers hold these fields to 0–25 and 0–2.
            MelvoRio.Properties.Settings.Default.StreamWriterCount = Convert.ToByte(settingsStructureStreamRecorderNumber.Text);
            MelvoRio.Properties.Settings.Default.processCount = Convert.ToByte(settingsStructureProcessNumber.Text);
            // number is reused by each line below and read only after a successful TryParse. For
            // example, "150" stores 150, while "" or "abc" keeps the stored value.
            MelvoRio.Properties.Settings.Default.maxPingTime1 = int.TryParse(maxPingTime1.Text, out number) ? number : MelvoRio.Properties.Settings.Default.maxPingTime1;
            MelvoRio.Properties.Settings.Default.maxPingTime2 = int.TryParse(maxPingTime2.Text, out number) ? number : MelvoRio.Properties.Settings.Default.maxPingTime2;
            MelvoRio.Properties.Settings.Default.deltaPing1 = int.TryParse(deltaPing1.Text, out number) ? number : MelvoRio.Properties.Settings.Default.deltaPing1;
            MelvoRio.Properties.Settings.Default.deltaPing2 = int.TryParse(deltaPing2.Text, out number) ? number : MelvoRio.Properties.Settings.Default.deltaPing2;
            MelvoRio.Properties.Settings.Default.avgDeltaPingTime1 = int.TryParse(avgDeltaPingTime1.Text, out number) ? number : MelvoRio.Properties.Settings.Default.avgDeltaPingTime1;
            MelvoRio.Properties.Settings.Default.avgDeltaPingTime2 = int.TryParse(avgDeltaPingTime2.Text, out number) ? number : MelvoRio.Properties.Settings.Default.avgDeltaPingTime2;
            MelvoRio.Properties.Settings.Default.losePingPercent = int.TryParse(losePingPercent.Text, out number) ? number : MelvoRio.Properties.Settings.Default.losePingPercent;
            // The host text is stored exactly as typed, with no validation.
            MelvoRio.Properties.Settings.Default.checkHost = checkHost.Text;

            // The Run entry is rewritten or removed on every OK, even when the checkbox did not
            // change.
            if (settingsAutostartProgram.IsChecked.Value)
            {
                SetAutorunProgram(true);
            }
            else
            {
                SetAutorunProgram(false);
            }
              
            // MainWindow persists the settings only after every field above has been assigned.
            MainWindow.saveSettings();
            Close();
        }


        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex("[^0-9]+"); //regex that matches disallowed text
            // Blocks any typed text that contains a non-digit: "7" passes, while "-" or "a" is
            // marked handled and dropped.
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Function to set or unset the application run at machine startup
        /// </summary>
        /// <param name="autorun">If true sets up application to run at startup, unsets if false.</param>
        public void SetAutorunProgram(bool autorun)
        {
            try
            {
                // If the key cannot be opened, rkApp is null and the resulting exception is
                // logged. Deleting a value that does not exist throws ArgumentException, which
                // also lands in the log.
                using (RegistryKey rkApp = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (autorun)
                    {
                        // The Run value points at the path of the executing assembly.
                        string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        rkApp.SetValue("LantaNix Transcoder", exePath);
                    }
                    else
                    {
                        rkApp.DeleteValue("LantaNix Transcoder");
                    }
                }
            }
            catch (Exception exc)
            {
                App.Logs.add("ERROR", "App", "Can`t set autorun: " + exc); 
            }
        }

        /// <summary>
        /// Writes each stored setting into its control and shows numbers via ToString. The
        /// constructor calls it before the activation checks.
        /// </summary>
        public void displayConfiguration()
        {
            settingsAutostartProgram.IsChecked = MelvoRio.Properties.Settings.Default.programAutostart;
            settingsStructureAdv.IsChecked = MelvoRio.Properties.Settings.Default.isActiveAdv;
            settingsStructureRTMP.IsChecked = MelvoRio.Properties.Settings.Default.isActiveRTMP;
            settingsStructurePlayer.IsChecked = MelvoRio.Properties.Settings.Default.isActivePlayer;
            settingsStructureStreamRecorderNumber.Text = MelvoRio.Properties.Settings.Default.StreamWriterCount.ToString();
            settingsStructureProcessNumber.Text = MelvoRio.Properties.Settings.Default.processCount.ToString();

            maxPingTime1.Text = MelvoRio.Properties.Settings.Default.maxPingTime1.ToString();
            maxPingTime2.Text = MelvoRio.Properties.Settings.Default.maxPingTime2.ToString();
            deltaPing1.Text = MelvoRio.Properties.Settings.Default.deltaPing1.ToString();
            deltaPing2.Text = MelvoRio.Properties.Settings.Default.deltaPing2.ToString();
            avgDeltaPingTime1.Text = MelvoRio.Properties.Settings.Default.avgDeltaPingTime1.ToString();
            avgDeltaPingTime2.Text = MelvoRio.Properties.Settings.Default.avgDeltaPingTime2.ToString();
            losePingPercent.Text = MelvoRio.Properties.Settings.Default.losePingPercent.ToString();
            checkHost.Text = MelvoRio.Properties.Settings.Default.checkHost.ToString();
        }

        /// <summary>
        /// Clamps the process count to 1–25. The field holds a byte, so the "&lt;= 0" test only
        /// catches 0, which is replaced by 3, not 1. Text that is no byte, such as a number over
        /// 255, counts as too high.
        /// </summary>
        private void settingsStructureProcessNumber_KeyUp(object sender, KeyEventArgs e)
        {
            if (settingsStructureProcessNumber.Text != "")
            {
                byte process;
                if (!byte.TryParse(settingsStructureProcessNumber.Text, out process)) process = byte.MaxValue;
                if (process <= 0)
                {
                    settingsStructureProcessNumber.Text = "3";
                }
                if (process > 25)
                {
                    settingsStructureProcessNumber.Text = "25";
                }
            }
            // Runs after the clamp on every key release. Without activation, any edit resets the
            // count to 3, opens the auth form and closes the dialog, so nothing is saved.
            if (!App.Auth.isAuth())
            {
                settingsStructureProcessNumber.Text = "3";
                App.Auth.showAuthForm();
                Close();
            }
        }

        /// <summary>
        /// An emptied field gets the default 3, so Convert.ToByte on OK receives a number.
        /// </summary>
        private void settingsStructureProcessNumber_LostFocus(object sender, RoutedEventArgs e)
        {
            if (settingsStructureProcessNumber.Text == "")
            {
                settingsStructureProcessNumber.Text = "3";
            }
        }

        private void save_config_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Path of this executable's per-user (roaming and local) config file, where
                // user-scoped settings live.
                var configPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                var content = "";

                // If no user config file exists yet, the reader throws and the exception is
                // logged, so no save dialog appears.
                using (var reader = new StreamReader(configPath))
                {
                    content = reader.ReadToEnd();
                }

                // An empty config file also produces no dialog.
                if (!string.IsNullOrEmpty(content))
                {
                    var fileDialog = new SaveFileDialog
                    {
                        Title = "Save an config File",
                        FileName = "user.config"
                    };

                    if (fileDialog.ShowDialog() == true)
                    {
                        // Writes the text unchanged to the chosen path, replacing any file already
                        // there.
                        File.WriteAllText(fileDialog.FileName, content);
                    }
                }
            }
            catch (Exception exc)
            {
                App.Logs.add("ERROR", "App", "Can`t save config file: " + exc);
            }
            
        }

        private void load_config_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var configPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                var content = "";

                var fileDialog = new OpenFileDialog()
                {
                    Filter = "config files (*.config)|*.config"
                };

                if (fileDialog.ShowDialog() == true)
                {
                    using (var reader = new StreamReader(fileDialog.FileName))
                    {
                        content = reader.ReadToEnd();
                    }   
                }

                // If the dialog is cancelled, content stays empty: nothing is written and no alert
                // shows.
                if (!string.IsNullOrEmpty(content))
                {
                    // A user config folder may not exist before the first save. Directory.Create
                    // creates it and does nothing if it already exists.
                    FileInfo fileInfo = new FileInfo(configPath);
                    fileInfo.Directory.Create();
                    // Replaces the current per-user config with the chosen file's text, without
                    // checking that the text is a valid configuration.
                    File.WriteAllText(configPath, content);            

                    MessageBox.Show(FindResource("settingsSaveAlert").ToString());

                    // Closes without saving, so OK's saveSettings does not write the running
                    // settings over the imported file before the restart.
                    Close();
                }
            }
            catch (Exception exc)
            {
                App.Logs.add("ERROR", "App", "Can`t load config file: " + exc);
            }
        }

        /// <summary>
        /// Clamps the stream writer count to at most 2; text that is no byte counts as too high.
        /// "writer &lt; 0" can never be true for a byte. The licence check below resets the count
        /// to 0, the free default.
        /// </summary>
        private void settingsStructureStreamRecorderNumber_KeyUp(object sender, KeyEventArgs e)
        {
            if (settingsStructureStreamRecorderNumber.Text != "")
            {
                byte writer;
                if (!byte.TryParse(settingsStructureStreamRecorderNumber.Text, out writer)) writer = byte.MaxValue;
                if (writer < 0)
                {
                    settingsStructureStreamRecorderNumber.Text = "0";
                }
                if (writer > 2)
                {
                    settingsStructureStreamRecorderNumber.Text = "2";
                }
            }
            // Same activation rule as the process count, but it resets to 0.
            if (!App.Auth.isAuth())
            {
                settingsStructureStreamRecorderNumber.Text = "0";
                App.Auth.showAuthForm();
                Close();
            }
        }

        private void settingsStructureStreamRecorderNumber_LostFocus(object sender, RoutedEventArgs e)
        {
            if (settingsStructureStreamRecorderNumber.Text == "")
            {
                // An emptied field gets 0, so Convert.ToByte on OK receives a number.
                settingsStructureStreamRecorderNumber.Text = "0";
            }
        }

        private void settingsStructurePlayer_Checked(object sender, RoutedEventArgs e)
        {
           
        }

        private void settingsStructurePlayer_Click(object sender, RoutedEventArgs e)
        {
            // Without activation the box is unchecked and the dialog closes without saving, so the
            // player setting stays as stored.
            if (!App.Auth.isAuth())
            {
                settingsStructurePlayer.IsChecked = false;
                App.Auth.showAuthForm();
                Close();
            }
        }

        private void activate_now_Click(object sender, RoutedEventArgs e)
        {
            // Opens the auth form but leaves the dialog open, unlike the activation checks, which
            // close it.
            App.Auth.showAuthForm();
        }

        private void settingsStructureAdv_Click(object sender, RoutedEventArgs e)
        {
            // Same rule as the player option: unchecked, auth form shown, dialog closed unsaved.
            if (!App.Auth.isAuth())
            {
                settingsStructureAdv.IsChecked = false;
                App.Auth.showAuthForm();
                Close();
            }
        }
    }
}
