using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace MelvoRio
{
    /// <summary>
    /// Network status for the main menu: pings checkHost once a second and rates the last 10
    /// replies against the thresholds set in the Settings dialog.
    /// </summary>
    public class StatusMenuModel : INotifyPropertyChanged
    {
        private ProcessStatus status = new ProcessStatus();
        private string pingText = "";
        private DispatcherTimer pingTimer;
        /// <summary>
        /// Round trips in ms of the last 10 pings; -1 marks a ping that got no reply.
        /// </summary>
        private List<long> pingResults = new List<long>();

        public StatusMenuModel()
        {
            pingTimer = new DispatcherTimer();
            pingTimer.Tick += new EventHandler((s, e) => { checkPing(); });
            // One tick a second, on the UI thread.
            pingTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            pingTimer.IsEnabled = true;
        }

        public ProcessStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                OnPropertyChanged("Status");
            }
        }

        public string PingText
        {
            get { return pingText; }
            set
            {
                pingText = value;
                OnPropertyChanged("PingText");
            }
        }

        private async void checkPing()
        {
            // Stays -1 for a non-Success reply or an exception, so both count as lost.
            long roundTrip = -1;
            try
            {
                using (Ping ping = new Ping())
                {
                    // A ping may take up to this 1000 ms timeout, as long as the tick interval, so
                    // the next ping can start before this one returns; results are added in the
                    // order they complete.
                    PingReply reply = await ping.SendPingAsync(Properties.Settings.Default.checkHost, 1000);
                    if (reply.Status == IPStatus.Success)
                    {
                        roundTrip = reply.RoundtripTime;
                    }
                }
            }
            catch (Exception)
            {
                // An unknown host or a missing network counts as a lost ping.
            }

            // The await resumes on the UI thread, so the list is only touched there.
            pingResults.Add(roundTrip);
            if (pingResults.Count > 10)
            {
                pingResults.RemoveAt(0);
            }
            updateStatus();
        }

        /// <summary>
        /// The thresholds are read at each check, so a saved change applies at once.
        /// </summary>
        private void updateStatus()
        {
            List<long> replies = pingResults.Where(r => r >= 0).ToList();
            // Never divides by zero, because a result was just added; integer division, e.g. 1
            // lost of 3 gives 33.
            int lostPercent = (pingResults.Count - replies.Count) * 100 / pingResults.Count;
            long lastPing = 0;
            long deltaPing = 0;
            double avgDeltaPing = 0;
            if (replies.Count > 0)
            {
                lastPing = replies[replies.Count - 1];
            }
            // Lost pings are skipped, so the delta compares the last two replies even with lost
            // pings between them.
            if (replies.Count > 1)
            {
                deltaPing = Math.Abs(lastPing - replies[replies.Count - 2]);
                // Mean of the absolute differences between consecutive replies, e.g. 20, 30, 25
                // gives (10 + 5) / 2 = 7.5.
                avgDeltaPing = replies.Skip(1).Select((r, i) => Math.Abs(r - replies[i])).Average();
            }

            Properties.Settings settings = Properties.Settings.Default;
            // The level 2 thresholds are checked first, so they win over level 1; only the loss
            // percentage uses >=.
            if (lostPercent >= settings.losePingPercent || lastPing > settings.maxPingTime2 || deltaPing > settings.deltaPing2 || avgDeltaPing > settings.avgDeltaPingTime2)
            {
                status.changeStatus("stop");
            }
            else if (lastPing > settings.maxPingTime1 || deltaPing > settings.deltaPing1 || avgDeltaPing > settings.avgDeltaPingTime1)
            {
                status.changeStatus("starting");
            }
            else
            {
                status.changeStatus("started");
            }
            // changeStatus changes the same object, so the Status setter never runs and the notice
            // is raised here.
            OnPropertyChanged("Status");

            // Shows only the newest result, even if earlier pings replied; a missing resource
            // gives null text.
            PingText = pingResults[pingResults.Count - 1] >= 0 ? pingResults[pingResults.Count - 1] + " ms" : (string)Application.Current.TryFindResource("statusPingLost");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string prop = "")
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }
}
