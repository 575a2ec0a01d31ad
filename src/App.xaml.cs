/*
 * Starts the application. The constructor hooks the dispatcher's unhandled-exception handler,
 * loads the XAML resources, then uses a named mutex to refuse a second running instance. A
 * duplicate instance is logged and exits. Static members give other code shared access to a log
 * writer, an auth module and a stored vertical offset. Static helpers highlight or clear the
 * save-settings menu item, restart the process and check a process id. Another helper sends an
 * HTML mail that can be extended with the OS version, network state and public IP.
 */
using System;
using System.Management;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace MelvoRio
{
    public partial class App : Application
    {
        /// <summary>
        /// Overwritten with the full text of the exception in OnDispatcherUnhandledException,
        /// before the error window opens.
        /// </summary>
        public static string errorMessage = "An unhandled exception occurred";

        /// <summary>
        /// Set by activeSaveSettingsMenuButton and stopped by unactiveSaveSettingsMenuButton. It
        /// stays null until the first highlight.
        /// </summary>
        private static Storyboard sb = null;

        /// <summary>
        /// Created with initial ownership in checkForSameApp. The static field keeps the reference
        /// for the life of the process, and Restart closes it.
        /// </summary>
        private static Mutex sameAppMutex = null;

        private static LogsWorker logs = new LogsWorker();

        public static LogsWorker Logs
        {
            get { return logs; }
        }

        private static AuthModule auth = new AuthModule();
        public static AuthModule Auth
        {
            get { return auth; }
        }

        /// <summary>
        /// A plain static store: setting it raises no notification and triggers nothing else here.
        /// </summary>
        private static double verticalOffset = 0;
        public static double VerticalOffset
        {
            get { return verticalOffset;  }
            set { verticalOffset = value; }
        }

        /// <summary>
        /// The handler is attached before InitializeComponent so that later dispatcher exceptions
        /// reach it. InitializeComponent runs before the duplicate check because that check reads
        /// its texts with FindResource.
        /// </summary>
        public App()
        {
            //Подключение обработчика неперехваченных ошибок
            this.Dispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(OnDispatcherUnhandledException);
            

            //Inititalizing of the app
            InitializeComponent();

            //Проверка на коллизию приложений
            if (checkForSameApp())
            {
                Logs.add("CRITICAL", "App", "Duplicate program! Can`t launch two same program");
                // The answer in the box is ignored: the process exits with code 0 whichever button
                // is pressed.
                System.Windows.MessageBox.Show((string)this.FindResource("duplicateProgramText"), (string)this.FindResource("duplicateProgramTitle"), MessageBoxButton.YesNo);
                System.Environment.Exit(0);
            }
            
            Logs.add("INFO", "App", "Starting program....................");
        }

        /// <summary>
        /// Shows the error window modally, then logs the exception text and marks the exception
        /// handled.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                errorMessage = e.Exception.ToString();
                ExceptionWindow err = new ExceptionWindow();
                err.ShowDialog();
                Logs.add("CRITICAL ERROR", "App", errorMessage);
                // Handled = true keeps the application running after the dialog closes. If the
                // window itself throws, the catch logs that second exception and Handled stays
                // false, so WPF's default handling still applies.
                e.Handled = true;
            } 
            catch (Exception exc)
            {
                Logs.add("CRITICAL ERROR", "App", exc.ToString());
            }
        }

        #region App Functions
        /// <summary>
        /// Активация подсветки меню сохранить конфигурацию
        /// </summary>
        public static void activeSaveSettingsMenuButton()
        {
            var bc = new BrushConverter();
            // Needs Current.MainWindow to exist and to contain an element with this name.
            var menuItemKeepSettings = (MenuItem)Current.MainWindow.FindName("menuItemKeepSettings");
            menuItemKeepSettings.BorderBrush = (Brush)bc.ConvertFrom("#FFD6B656");
            menuItemKeepSettings.Background = (Brush)bc.ConvertFrom("#FFFFDC03");

            // Fades opacity from 1.0 to 0.2 and back, endlessly, which makes the item pulse until
            // the storyboard is stopped.
            var alertArea = new DoubleAnimation()
            {
                From = 1.0,
                To = 0.2,
                RepeatBehavior = RepeatBehavior.Forever,
                AutoReverse = true,
            };

            // The storyboard is the main window's AlertArea resource. It is kept in sb so
            // unactiveSaveSettingsMenuButton can stop it.
            sb = Current.MainWindow.FindResource("AlertArea") as Storyboard;
            sb.Children.Add(alertArea);
            Storyboard.SetTargetProperty(alertArea, new PropertyPath("(MenuItem.Opacity)"));
            Storyboard.SetTarget(alertArea, menuItemKeepSettings);
            sb.Begin();
        }

        /// <summary>
        /// Деактивация подсветки меню сохранить конфигурацию
        /// </summary>
        public static void unactiveSaveSettingsMenuButton()
        {
            // Any failure, for example no main window, is swallowed, so clearing the highlight
            // never throws to the caller.
            try
            {
                var bc = new BrushConverter();
                var menuItemKeepSettings = (MenuItem)Current.MainWindow.FindName("menuItemKeepSettings");
                menuItemKeepSettings.BorderBrush = (Brush)bc.ConvertFrom("Transparent");
                menuItemKeepSettings.Background = (Brush)bc.ConvertFrom("Transparent");

                // sb is null when no highlight was ever started.
                if (sb != null) sb.Stop();
            } catch(Exception) {}
        }

        //Полный переконект приложения
        public static void Restart()
        {
            // The single-instance mutex is closed first, so the new process doesn't take itself
            // for a duplicate.
            sameAppMutex.Close();
            // Launches a fresh copy of the same executable, then Environment.Exit ends this
            // process at once.
            Process.Start(Process.GetCurrentProcess().MainModule.FileName);
            Environment.Exit(0);
        }
        //Есть ли запущенный процесс
        public static bool ProcessExists(int id)
        {
            // Scans every running process and returns true as soon as one has the given id.
            return Process.GetProcesses().Any(x => x.Id == id);
        }

        /// <summary>
        /// Получение версии операционной системы
        /// </summary>
        /// <returns></returns>
        private static string getOSversion()
        {
            // Kept as the result when WMI returns no operating-system object.
            string osVersion = "не определено";
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
            {
                ManagementObjectCollection moc = mos.Get();

                if (moc != null)
                {
                    foreach (ManagementObject mo in moc)
                    {
                        // Each object overwrites osVersion, so the last one in the collection
                        // wins.
                        osVersion = mo["Caption"].ToString() + " - " + mo["OSArchitecture"].ToString();
                    }
                }
            
                // Only captions containing these version strings change; any other caption passes
                // through untouched.
                osVersion = osVersion.Replace("NT 5.1.2600", "XP");
                osVersion = osVersion.Replace("NT 5.2.3790", "Server 2003");

                return osVersion;
            }
        }

        /// <summary>
        /// Есть ли подключение к сети
        /// </summary>
        /// <returns></returns>
        private static Boolean isActiveNetwork()
        {
            // True when any non-loopback interface is up. It does not check that a remote host can
            // be reached.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Получение внешнего IP адреса
        /// </summary>
        /// <returns></returns>
        private static string getMyPublicIP()
        {
            // Blocking network call. A failure or a response that is not an IP address gives the
            // same text as getOSversion, so the mail is still sent.
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    string externalip = webClient.DownloadString("http://icanhazip.com");
                    externalip = externalip.Replace("\\r\\n", "").Replace("\\n", "").Trim();

                    // Trim strips the trailing newline of the response. Parse then rejects
                    // anything that is not an IPv4 or IPv6 address, and ToString returns the
                    // address in normalized form.
                    IPAddress ipExt =  IPAddress.Parse(externalip);
                    return ipExt.ToString();
                }
            }
            catch (Exception)
            {
                return "не определено";
            }
        }

        /// <summary>
        /// Отправить письмо об ошибке
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="body"></param>
        public static void sendEmailMessage(string subject, string body, bool addAdditionalInfo = true)
        {
            // The SMTP client is created for each call, uses port 587 with SSL and explicit
            // credentials, and is disposed in the finally block.
            SmtpClient smtpClient = new SmtpClient("in-v3.mailjet.com")
            {
                Port = 587,
                UseDefaultCredentials = false,
                Credentials = new NetworkCredential("MAILJET_API_KEY", "MAILJET_SECRET_KEY"),
                EnableSsl = true
            };

            // Appends HTML lines with the OS caption and architecture, network availability and
            // public IP. These lookups run before the try block, so an exception in them reaches
            // the caller and no mail is sent.
            if (addAdditionalInfo)
            {
                body += "<br><br><br><span><b>Система: </b>" + getOSversion() + "</span><br>";
                body += "<span><b>Сеть: </b>" + (isActiveNetwork() == true ? "есть" : "нет") + "</span><br>";
                body += "<span><b>Внешний IP адрес: </b>" + getMyPublicIP() + "</span><br>";
            }
          
            // Sender and recipient are the same fixed mailbox.
            MailMessage mail = new MailMessage("support@mailbox.example", "support@mailbox.example");

            try
            {
                mail.Subject = subject;
                mail.Body = body;
                mail.BodyEncoding = Encoding.UTF8;
                mail.IsBodyHtml = true;

                // Send is synchronous. A failure is shown in a message box with the full exception
                // text and does not reach the caller.
                smtpClient.Send(mail);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.ToString());
            }
            finally
            {
                // The message and the client are disposed whether sending succeeded or not.
                mail.Dispose();
                smtpClient.Dispose();
            }
        }
        #endregion App Functions

        #region Check for same exemplar

        /// <summary>
        /// createdNew is false when another process already holds a mutex with this name. The
        /// method therefore returns true only for a duplicate instance.
        /// </summary>
        private bool checkForSameApp()
            {
                bool createdNew;
                sameAppMutex = new Mutex(true, "LantaNix Transcoder", out createdNew);
                if (!createdNew)
                {
                    return true;
                } else
                {
                    return false;
                }
            }

        #endregion
    }
}
