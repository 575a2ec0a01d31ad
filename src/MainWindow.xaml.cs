/*
 * Main window of the program. On construction it prepares working folders under C:\EC and C:\nginx
 * from bundled copies, kills old processes listed in db.json, and resets some settings on first
 * start or when not authorized, then binds the view model locator. Menu handlers open modal
 * dialogs, and the start and stop buttons drive the shared process list. Closing asks for
 * confirmation, then stops processes, stream writers, the player and the RTMP process before
 * shutdown. saveSettings carries chosen settings across a Reset and then stores the view models'
 * live collections, and the Language setter swaps the language dictionary and raises
 * LanguageChanged, which this window answers by saving.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace MelvoRio
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {



        /// <summary>
        /// Cultures offered in the UI, filled by StackPanel_Loaded, which clears the list first so
        /// repeated loads still leave exactly three entries.
        /// </summary>
        private static List<CultureInfo> m_Languages = new List<CultureInfo>();

        /// <summary>
        /// Returns the static list itself, so a caller that changes it changes the shared field.
        /// </summary>
        public static List<CultureInfo> Languages
        {
            get { return m_Languages; }
        }

        


        /// <summary>
        /// Builds DirectoryInfo objects from the paths and hands them to CopyAll; an exception from
        /// either step is logged here instead of being passed to the caller.
        /// </summary>
        public static void Copy(string sourceDirectory, string targetDirectory)//копировать все файлы из одной папки в дргугую
        {
            try
            {
                DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
                DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);

                CopyAll(diSource, diTarget);
            }
            catch (Exception ex)
            {
                App.Logs.add("ERROR", "App", "Copy file error: " + ex);
            }
        }

        /// <summary>
        /// Recursive copy of the files that the target lacks; files already there are kept. An
        /// exception stops copying at that level and is logged, but parent calls go on with their
        /// remaining subfolders.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)//копировать все файлы из одной папки в дргугую
        {
            try
            {
                // CreateDirectory does nothing when the folder exists, so an existing target is
                // merged into rather than replaced.
                Directory.CreateDirectory(target.FullName);

                // Copy each file into the new directory.
                foreach (FileInfo fi in source.GetFiles())
                {
                    // A file already present in the target is left as it is even if the source
                    // copy differs; the overwrite flag below only matters if the file appears
                    // between this check and the copy.
                    if (!File.Exists(Path.Combine(target.FullName, fi.Name)))
                    {
                        fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
                    }
                }

                // Copy each subdirectory using recursion.
                foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
                {
                    // CreateSubdirectory returns the folder if it already exists, so the recursion
                    // also merges into existing subfolders.
                    DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                    CopyAll(diSourceSubDir, nextTargetSubDir);
                }
            }
            catch (Exception ex)
            {
                App.Logs.add("ERROR", "App", "Copy file error: " + ex);
            }
        }

        /// <summary>
        /// Any failure reading, parsing or writing db.json lands in the empty outer catch, so a
        /// missing file or a missing oldPids key ends the method with nothing logged.
        /// </summary>
        public void checkOldPids()
        {
            try
            {
                JObject obj = JObject.Parse(File.ReadAllText("C:\\EC\\db.json"));
                // An id is written to db.json after its process has started, so a process that
                // started after the file's last write is another program that got the id since.
                DateTime dbWriteTime = File.GetLastWriteTime("C:\\EC\\db.json");

                // A missing key yields null here and the Count call below throws; a value that is
                // not an array fails the cast; both end in the silent outer catch.
                JArray pids = (JArray)obj["oldPids"];

                for (int i = 0; i < pids.Count(); i++)
                {
                    // The conversion sits outside the inner try, so a non-numeric element ends the
                    // whole method before the array is cleared and the file rewritten.
                    int pid = (int)pids[i];
                    // An id of 0 is skipped. An id that no longer exists is skipped too, so only
                    // running processes are killed. A failed kill is logged and the rest go on.
                    try
                    {
                        if (pid != 0 && App.ProcessExists(pid))
                        {
                            Process process = Process.GetProcessById(pid);
                            // Example: with db.json last written at 10:00, a listed process that
                            // started at 09:55 is killed, while one that started at 10:05 is kept.
                            if (process.StartTime <= dbWriteTime)
                            {
                                process.Kill();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Logs.add("ERROR", "App", "Can`t kill old process " + pid + ": " + ex);
                    }
                }

                // The array is emptied after the loop whatever the outcome, so ids whose kill
                // failed are dropped too and are not retried on the next start.
                pids.Clear();

                // The whole object is written back on a single line; only the oldPids array has
                // changed.
                File.WriteAllText("C:\\EC\\db.json", obj.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch (Exception)
            {
            }
        }

        public MainWindow()
        {
           
            InitializeComponent();
          

            try
            {
                
                // The first start shows the greeting, prepares the folders, stores defaults and
                // opens the auth form. Later starts kill old processes, force defaults only when
                // not authorized, and then check the folders.
                if (MelvoRio.Properties.Settings.Default.first_start)
                {
                    MessageBox.Show((string)Application.Current.TryFindResource("indexHello"));

                    checkAndMoveECFolder();

                    // The flag is cleared before saveSettings, which copies its current value
                    // across the Reset, so the greeting appears only on the first start.
                    MelvoRio.Properties.Settings.Default.first_start = false;

                    // These four defaults match the ones set in the unauthorized branch below.
                    MelvoRio.Properties.Settings.Default.processCount = 3;
                    MelvoRio.Properties.Settings.Default.isActiveAdv = true;
                    MelvoRio.Properties.Settings.Default.isActivePlayer = false;
                    MelvoRio.Properties.Settings.Default.StreamWriterCount = 0;
                    saveSettings();
                    
                    // The auth form opens only after the defaults have been saved.
                    App.Auth.showAuthForm();
                }
                else
                {
                    // This runs before checkAndMoveECFolder, so if db.json is missing it does
                    // nothing on this start and its error is swallowed.
                    checkOldPids();

                    // Without authorization the same defaults as on first start are forced and
                    // saved on every start.
                    if (!App.Auth.isAuth()) 
                    {
                        MelvoRio.Properties.Settings.Default.processCount = 3;
                        MelvoRio.Properties.Settings.Default.isActiveAdv = true;
                        MelvoRio.Properties.Settings.Default.isActivePlayer = false;
                        MelvoRio.Properties.Settings.Default.StreamWriterCount = 0;
                        saveSettings();
                    }


                    checkAndMoveECFolder();
                }
                
            }
            catch (Exception ex)
            {
                App.Logs.add("ERROR", "App", "Start program error: " + ex);
            }

            // The DataContext is set outside the try, so the bindings get the locator even when a
            // start-up step threw.
            DataContext = new ViewModelLocator();
        }


        /// <summary>
        /// Creates C:\EC if needed. If any expected file is missing, the files of the bundled EC
        /// folder next to the executable that C:\EC lacks are copied; existing files are kept.
        /// </summary>
        private void checkAndMoveECFolder()
        {
            if (!Directory.Exists("C:\\EC"))
            {
                Directory.CreateDirectory("C:\\EC");
            }

            // A single missing file triggers a copy of the whole bundled folder, but CopyAll keeps
            // files that already exist, so an edited db.json or config.txt survives.
            if (!File.Exists("C:\\EC\\logs\\work.txt") || !File.Exists("C:\\EC\\db.json") || !File.Exists("C:\\EC\\config.txt")
                || !File.Exists("C:\\EC\\ffmpeg\\ffmpeg.exe") || !File.Exists("C:\\EC\\ffmpeg\\ffmpeg.exe") || !File.Exists("C:\\EC\\ffmpeg\\ffplay.exe"))
            {
                // The source folder is resolved from the process's current working directory.
                Copy(Environment.CurrentDirectory + "\\EC\\", "C:\\EC\\");
            }

            // nginx is checked only by its executable; when that is missing, the bundled nginx
            // folder is merged into C:\nginx in the same way.
            if (!File.Exists("C:\\nginx\\nginx.exe"))
            {
                Copy(Environment.CurrentDirectory + "\\nginx", "C:\\nginx");
            }
        }


        /// <summary>
        /// Stores the offset on App and moves the first player to follow the scroll; an empty
        /// player list throws here and is ignored.
        /// </summary>
        private void Main_scroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                App.VerticalOffset = main_scroll.VerticalOffset;

                PlayerViewModel.Player[0].movePlayer(main_scroll.VerticalOffset);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// While restartAfterAuth is set, the window closes without a question and without stopping
        /// child processes. The flag is then cleared and saved so the next ordinary close asks
        /// again.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            if (!MelvoRio.Properties.Settings.Default.restartAfterAuth)
            {
                // No is the default button, and any answer other than Yes cancels the close.
                if (MessageBox.Show((string)FindResource("closeProgramAsk"), (string)FindResource("closeProgramTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                }
                else
                {

                    //Закрытие процессов
                    try
                    {
                        ObservableCollection<ProcessModel> processes = ProcessViewModel.processes;
                        // Each stop has its own try, so one failure does not keep the remaining
                        // processes running; the outer try only covers reaching the collection.
                        for (int i = 0; i < processes.Count; i++)
                        {
                            try
                            {
                                processes[i].stop(true);
                            }
                            catch (Exception ex)
                            {
                                App.Logs.add("ERROR", "App", "Can`t stop process: " + ex + ", " + processes[i].Name);
                            }
                        }
                    }
                    catch (Exception) { }



                    //CLOSE STREAM WRITER PROCESS
                    try
                    {
                        List<StreamWriterModel> swriters = StreamWriterViewModel.StreamWriter;
                        // Every writer is stopped. The player and RTMP lists below hold one
                        // entry at most; an empty list is skipped.
                        for (int i = 0; i < swriters.Count; i++)
                        {
                            swriters[i].stop(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Logs.add("ERROR", "App", "Kill stream writer process error: " + ex);
                    }


                    //CLOSE PLAYER PROCESS
                    try
                    {
                        List<PlayerModel> player = PlayerViewModel.Player;
                        if (player.Count > 0)
                        {
                            player[0].stop(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Logs.add("ERROR", "App", "Kill player process error: " + ex);
                    }


                    //CLOSE RTMP PROCESS
                    try
                    {
                        List<RTMPModel> rtmps = RTMPViewModel.RTMP;
                        if (rtmps.Count > 0)
                        {
                            rtmps[0].stop(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Logs.add("ERROR", "App", "Kill rtmp process error: " + ex);
                    }



                    App.Logs.add("INFO", "App", "Closing program....................");

                    // The application is shut down only after every stop has been attempted.
                    Application.Current.Shutdown();
                }
            }
            else
            {
                MelvoRio.Properties.Settings.Default.restartAfterAuth = false;
                saveSettings();
            }
        }

        /// <summary>
        /// Captures the kept settings in locals, resets all settings to their defaults, writes the
        /// locals back and saves. It then replaces the three stored collections with copies of the
        /// view models' current lists, saving after each one. Each of those steps fails silently,
        /// while an error in the first part is logged.
        /// </summary>
        public static void saveSettings()
        {
            try
            {

                bool first_start = MelvoRio.Properties.Settings.Default.first_start;
                bool programAutostart = MelvoRio.Properties.Settings.Default.programAutostart;

                bool isActiveAdv = MelvoRio.Properties.Settings.Default.isActiveAdv;
                bool isActivePlayer = MelvoRio.Properties.Settings.Default.isActivePlayer;
                bool isActiveRTMP = MelvoRio.Properties.Settings.Default.isActiveRTMP;

                byte StreamWriterCount = MelvoRio.Properties.Settings.Default.StreamWriterCount;
                byte processCount = MelvoRio.Properties.Settings.Default.processCount;

                string password = MelvoRio.Properties.Settings.Default.password;

                bool restartAfterAuth = MelvoRio.Properties.Settings.Default.restartAfterAuth;


                int maxPingTime1 = MelvoRio.Properties.Settings.Default.maxPingTime1;
                int maxPingTime2 = MelvoRio.Properties.Settings.Default.maxPingTime2;

                int deltaPing1 = MelvoRio.Properties.Settings.Default.deltaPing1;
                int deltaPing2 = MelvoRio.Properties.Settings.Default.deltaPing2;

                int avgDeltaPingTime1 = MelvoRio.Properties.Settings.Default.avgDeltaPingTime1;
                int avgDeltaPingTime2 = MelvoRio.Properties.Settings.Default.avgDeltaPingTime2;

                int losePingPercent = MelvoRio.Properties.Settings.Default.losePingPercent;

                string checkHost = MelvoRio.Properties.Settings.Default.checkHost;

                CultureInfo lang = MelvoRio.Properties.Settings.Default.lang;



                ObservableCollection<ProcessModel> processes = MelvoRio.Properties.Settings.Default.processes;
                List<PlayerModel> player = MelvoRio.Properties.Settings.Default.player;
                List<StreamWriterModel> streamWriters = MelvoRio.Properties.Settings.Default.streamWriters;



                // Reset returns every setting to its default, so a setting that is not captured
                // above and reassigned below is lost on each save; a new setting has to be added
                // in both places.
                MelvoRio.Properties.Settings.Default.Reset();


                // The language is carried over from a local like the others. The Language setter
                // stores the chosen culture in lang.
                MelvoRio.Properties.Settings.Default.lang = lang;
                MelvoRio.Properties.Settings.Default.programAutostart = programAutostart;
                MelvoRio.Properties.Settings.Default.first_start = first_start;
                MelvoRio.Properties.Settings.Default.isActiveAdv = isActiveAdv;
                MelvoRio.Properties.Settings.Default.isActivePlayer = isActivePlayer;
                MelvoRio.Properties.Settings.Default.isActiveRTMP = isActiveRTMP;
                MelvoRio.Properties.Settings.Default.StreamWriterCount = StreamWriterCount;
                MelvoRio.Properties.Settings.Default.processCount = processCount;
                MelvoRio.Properties.Settings.Default.password = password;
                MelvoRio.Properties.Settings.Default.restartAfterAuth = restartAfterAuth;
                MelvoRio.Properties.Settings.Default.maxPingTime1 = maxPingTime1;
                MelvoRio.Properties.Settings.Default.maxPingTime2 = maxPingTime2;
                MelvoRio.Properties.Settings.Default.deltaPing1 = deltaPing1;
                MelvoRio.Properties.Settings.Default.deltaPing2 = deltaPing2;
                MelvoRio.Properties.Settings.Default.avgDeltaPingTime1 = avgDeltaPingTime1;
                MelvoRio.Properties.Settings.Default.avgDeltaPingTime2 = avgDeltaPingTime2;
                MelvoRio.Properties.Settings.Default.losePingPercent = losePingPercent;
                MelvoRio.Properties.Settings.Default.checkHost = checkHost;
                MelvoRio.Properties.Settings.Default.processes = processes;
                MelvoRio.Properties.Settings.Default.player = player;
                MelvoRio.Properties.Settings.Default.streamWriters = streamWriters;



                // This save stores the values as they were before the Reset, including the
                // collections read from settings; the blocks below overwrite those with the live
                // view model contents.
                MelvoRio.Properties.Settings.Default.Save();


                try
                {
                    ObservableCollection<ProcessModel> data = ProcessViewModel.processes;
                    // The settings get a separate collection object from the view model's, but the
                    // items are the same model objects.
                    ObservableCollection<ProcessModel> buffer = new ObservableCollection<ProcessModel>();
                    // When the view model list is null, the collection restored above stays as the
                    // saved value.
                    if (data != null)
                    {
                        for (int i = 0; i < data.Count; i++)
                        {
                            buffer.Add(data[i]);
                        }
                        MelvoRio.Properties.Settings.Default.processes = buffer;
                        MelvoRio.Properties.Settings.Default.Save();
                    }
                }
                catch (Exception)
                {

                }


                try
                {
                    // Same copy-and-save step for the player list.
                    List<PlayerModel> data = PlayerViewModel.Player;
                    List<PlayerModel> buffer = new List<PlayerModel>();
                    if (data != null)
                    {
                        for (int i = 0; i < data.Count; i++)
                        {
                            buffer.Add(data[i]);
                        }
                        MelvoRio.Properties.Settings.Default.player = buffer;
                        MelvoRio.Properties.Settings.Default.Save();
                    }
                }
                catch (Exception)
                {

                }


                try
                {
                    // Same copy-and-save step for the stream writers.
                    List<StreamWriterModel> data = StreamWriterViewModel.StreamWriter;
                    List<StreamWriterModel> buffer = new List<StreamWriterModel>();
                    if (data != null)
                    {
                        for (int i = 0; i < data.Count; i++)
                        {
                            buffer.Add(data[i]);
                        }
                        MelvoRio.Properties.Settings.Default.streamWriters = buffer;
                        MelvoRio.Properties.Settings.Default.Save();
                    }
                }
                catch (Exception)
                {

                }
            }
            catch (Exception ex)
            {
                App.Logs.add("ERROR", "App", "Save program settings error: " + ex);
            }
        }

        /// <summary>
        /// Saves, then has App disable the save menu button.
        /// </summary>
        private void menuItemKeepSettings_Click(object sender, RoutedEventArgs e)
        {
            saveSettings();

            App.unactiveSaveSettingsMenuButton();
        }

        /// <summary>
        /// Each menu dialog is modal, because ShowDialog blocks until that window closes.
        /// </summary>
        private void menuItemSettings_Click(object sender, RoutedEventArgs e)
        {
            Settings settings = new Settings();
            settings.ShowDialog();
        }

        private void menuItemFeedback_Click(object sender, RoutedEventArgs e)
        {
            Feedback feedbackForm = new Feedback();
            feedbackForm.ShowDialog();
        }


        private void menuItemAboutProgram_Click(object sender, RoutedEventArgs e)
        {
            About aboutForm = new About();
            aboutForm.ShowDialog();
        }

        private void menuItemHelp_Click(object sender, RoutedEventArgs e)
        {
            Help helpForm = new Help();
            helpForm.ShowDialog();
        }

        /// <summary>
        /// Raised at the end of the Language setter after the dictionary swap; StackPanel_Loaded
        /// attaches App_LanguageChanged to it.
        /// </summary>
        public static event EventHandler LanguageChanged;
        /// <summary>
        /// Change culture of the UI resources used in the application.
        /// </summary>
        public static CultureInfo Language
        {
            get
            {
                return System.Threading.Thread.CurrentThread.CurrentUICulture;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                // The culture is stored in settings before the equality check, so even setting the
                // current culture records it; it is written to disk on the next save.
                MelvoRio.Properties.Settings.Default.lang = value;
                // CultureInfo does not overload ==, so this compares references; an equal culture
                // held in a different instance passes and reloads the dictionary.
                if (value == System.Threading.Thread.CurrentThread.CurrentUICulture) return;
                //1. Меняем язык приложения:
                System.Threading.Thread.CurrentThread.CurrentUICulture = value;

                //2. Создаём ResourceDictionary для новой культуры
                ResourceDictionary dictionary = new ResourceDictionary();
                // Example: "ru-RU" loads Resources/lang.ru-RU.xaml, while "en-US" or any other
                // name falls to Resources/lang.xaml.
                switch (value.Name)
                {
                    case "ru-RU":
                        dictionary.Source = new Uri(String.Format("Resources/lang.{0}.xaml", value.Name), UriKind.Relative);
                        break;
                    case "uk-UA":
                        dictionary.Source = new Uri(String.Format("Resources/lang.{0}.xaml", value.Name), UriKind.Relative);
                        break;
                    default:
                        dictionary.Source = new Uri("Resources/lang.xaml", UriKind.Relative);
                        break;
                }

                //3. Находим старую ResourceDictionary и удаляем его и добавляем новую ResourceDictionary
                ResourceDictionary oldDict = (from d in Application.Current.Resources.MergedDictionaries
                                              where d.Source != null && d.Source.OriginalString.StartsWith("Resources/lang.")
                                              select d).First();
                if (oldDict != null)
                {
                    // The new dictionary goes in at the old index so that it keeps its place in
                    // the merge order, which decides which dictionary wins for a repeated key.
                    int ind = Application.Current.Resources.MergedDictionaries.IndexOf(oldDict);
                    Application.Current.Resources.MergedDictionaries.Remove(oldDict);
                    Application.Current.Resources.MergedDictionaries.Insert(ind, dictionary);
                }
                else
                {
                    Application.Current.Resources.MergedDictionaries.Add(dictionary);
                }

                //5. Вызываем евент для оповещения всех окон.
                LanguageChanged(Application.Current, new EventArgs());
            }
        }

        /// <summary>
        /// Saves so that the newly chosen language is persisted.
        /// </summary>
        private void App_LanguageChanged(Object sender, EventArgs e)
        {
            saveSettings();
        }

        private void menuItemLogs_Click(object sender, RoutedEventArgs e)
        {
            Logs logsForm = new Logs();
            logsForm.ShowDialog();
        }

        private void StackPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler is attached before the stored language is applied below, so a language
            // change made there is saved.
            LanguageChanged += new EventHandler(App_LanguageChanged);

            //The languages offered

            m_Languages.Clear();
            m_Languages.Add(new CultureInfo("en-US")); //language en-US
            m_Languages.Add(new CultureInfo("ru-RU")); //language ru-RU
            m_Languages.Add(new CultureInfo("uk-UA")); //language uk-UA


            
            // Assigning the stored culture runs the setter; when it differs from the thread's
            // culture, the dictionary is swapped and the settings are saved through the handler.
            Language = MelvoRio.Properties.Settings.Default.lang;


            try
            {
                ObservableCollection<ProcessModel> data = ProcessViewModel.processes;

                List<StreamWriterModel> streamWriters = StreamWriterViewModel.StreamWriter;

                // A name equal to the default placeholder in any of the three languages is
                // replaced by the placeholder from the current dictionary, so untouched names
                // follow the language while names set by the user stay. Example: "Имя процесса"
                // with English loaded becomes the processProcessName value of lang.xaml.
                for (int i = 0; i < data.Count; i++)
                {
                    ProcessModel process = data[i];

                    string name = process.Name;

                    //обработка названия процесса (потоки и тд)
                    if (name == "Process name" || name == "Назва процесу" || name == "Имя процесса")
                    {
                        // TryFindResource returns null when the key is absent, and that null would
                        // become the name.
                        name = (string)Application.Current.TryFindResource("processProcessName");
                    }


                    process.Name = name;
                }




                // The same placeholder renaming is applied to the stream writers.
                for (int i = 0; i < streamWriters.Count; i++)
                {
                    StreamWriterModel streamWriter = streamWriters[i];

                    string name = streamWriter.Name;

                    //обработка названия процесса (потоки и тд)
                    if (name == "Process name" || name == "Назва процесу" || name == "Имя процесса")
                    {
                        name = (string)Application.Current.TryFindResource("processProcessName");
                    }


                    streamWriter.Name = name;
                }


            }
            catch (Exception)
            {

            }



        }

        /// <summary>
        /// Runs a view model's focus command with the box's model, once the typed text is in the
        /// model: the box's own binding may update after this handler.
        /// </summary>
        private static void runFocusCommand(RelayCommand command, object sender)
        {
            // The cast and the binding lookup assume a TextBox whose Text is bound; the command
            // receives the box's DataContext as its parameter.
            TextBox box = (TextBox)sender;
            BindingExpression binding = box.GetBindingExpression(TextBox.TextProperty);
            if (binding.IsDirty)
            {
                // UpdateSource pushes the text still held in the box into the bound property, so
                // the command sees the typed value.
                binding.UpdateSource();
            }
            command.Execute(box.DataContext);
        }

        private void streamWriterName_GotFocus(object sender, RoutedEventArgs e)
        {
            // Each focus handler reads the view model from the window's DataContext, which has to
            // be the ViewModelLocator set in the constructor.
            runFocusCommand(((ViewModelLocator)DataContext).StreamWriterViewModel.GotFocusProcessNameCommand, sender);
        }

        private void streamWriterName_LostFocus(object sender, RoutedEventArgs e)
        {
            runFocusCommand(((ViewModelLocator)DataContext).StreamWriterViewModel.LostFocusProcessNameCommand, sender);
        }

        private void streamWriterFfmpeg_LostFocus(object sender, RoutedEventArgs e)
        {
            runFocusCommand(((ViewModelLocator)DataContext).StreamWriterViewModel.LostFocusProcessExeCommand, sender);
        }

        private void playerFfmpeg_LostFocus(object sender, RoutedEventArgs e)
        {
            runFocusCommand(((ViewModelLocator)DataContext).PlayerViewModel.LostFocusProcessExeCommand, sender);
        }

        private void playerFfplay_LostFocus(object sender, RoutedEventArgs e)
        {
            runFocusCommand(((ViewModelLocator)DataContext).PlayerViewModel.LostFocusPlayerExeCommand, sender);
        }

        private void startAllButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ObservableCollection<ProcessModel> processes = ProcessViewModel.processes;
                for (int i = 0; i < processes.Count; i++)
                {
                    var process = processes[i];

                    try
                    {
                        // Only configured processes are started: an autostart or restart flag, or
                        // a main or backup config other than "Default config". Example: a process
                        // with both configs at "Default config" and neither flag set is skipped.
                        if (process.IsAutostart || process.IsRestart || process.Config != "Default config" || process.BackupConfig != "Default config")
                        {
                            process.start(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Logs.add("ERROR", "App", "Can`t start all processes: " + ex + ", " + process.Name);
                    }
                }
            }
            catch (Exception) { }
        }


        private void stopAllButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ObservableCollection<ProcessModel> processes = ProcessViewModel.processes;
                for (int i = 0; i < processes.Count; i++)
                {
                    var process = processes[i];

                    try
                    {
                        // Every process is asked to stop whatever its state, and a failure is
                        // logged with the process name before the loop goes on.
                        process.stop(true);
                    }
                    catch (Exception ex)
                    {
                        App.Logs.add("ERROR", "App", "Can`t stop process: " + ex + ", " + process.Name);
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
