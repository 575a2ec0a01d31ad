/*
 * Rotates in-app advertising: a banner image with its link and a text ticker with colours and
 * link, all exposed as change-notifying properties for binding. It first shows a built-in banner.
 * It then takes a JSON config from the first source that answers, downloads the config's banner
 * images, and starts one DispatcherTimer for banners and one for ticker entries. A third timer
 * refetches the config every half hour, stopping both rotation timers first. Each tick shows the
 * current entry, takes the next interval from that entry's timer value and advances the index with
 * wrap-around. Without banners or ticker entries, built-in defaults are shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using MelvoRio.Properties;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelvoRio
{
    public class AdvertisingModel : INotifyPropertyChanged
    {
        DispatcherTimer updateConfigTimer;
        private int updateConfigInterval = 1800000; // 30 мин = 1800 сек = 1800000 мс)

        private int textAdvertisingItemIndex = 0;
        private DispatcherTimer textAdvertisingTimer;
        /// <summary>
        /// The initial ticker text comes from the advObvorioTitle application resource;
        /// TryFindResource gives null when no such resource exists, and the cast keeps it null.
        /// </summary>
        private string textAdvertisingTitle = (string)Application.Current.TryFindResource("advObvorioTitle");
        private string textAdvertisingBackground = "#FFE8E8E8";
        private string textAdvertisingForeground = "#FF000000";
        private string textAdvertisingHref = "https://vendor.example/soft/product";

        private BitmapImage bannerAdvertisingImageURL;
        private string bannerAdvertisingHref = "https://vendor.example/soft/product";
        private int bannerAdvertisingItemIndex = 0;
        private DispatcherTimer bannerAdvertisingTimer;
        /// <summary>
        /// Downloaded banner images, one slot per entry of the config's "banners" array and in the
        /// same order, so the rotation index addresses both lists. A slot is null where the entry
        /// had no url or its download failed.
        /// </summary>
        private List<Image> bannerAdvertisingImages = new List<Image>();

        /// <summary>
        /// Index of the config source that last answered. It also picks the matching entry of
        /// imgServerUrl, so banner urls from the second source resolve against the second image
        /// server.
        /// </summary>
        private int activeConfigURLIndex = 0;
        private string[] configSources = new string[]
            {
                "http://ads-one.example/app/lite.json",
                "http://ads-two.example/conf/lite.json",
                "http://ads-three.example/conf/lite.json"
            };
        private string[] imgServerUrl = new string[]
            {
                "http://ads-one.example/app",
                "http://ads-two.example",
                "http://ads-three.example"
            };

        /// <summary>
        /// The config in use. It starts as an empty object, so lookups such as
        /// advertisingConfig["banners"] return null before the first fetch completes.
        /// </summary>
        private JObject advertisingConfig = JObject.Parse("{}");


        public AdvertisingModel()
        {
            // When the isActiveAdv setting is off, only the banner is hidden; the config is still
            // fetched and both rotations still start.
            if (!Properties.Settings.Default.isActiveAdv) 
                BannerAdvertisingVisibility = "Collapsed";
            startShowAds();
        }

        public string TextAdvertisingTitle
        {
            get { return textAdvertisingTitle; }
            set
            {
                value = value.Trim();
                textAdvertisingTitle = value;
                OnPropertyChanged("TextAdvertisingTitle");
            }
        }
        public string TextAdvertisingBackground
        {
            get { return textAdvertisingBackground; }
            set
            {
                value = value.Trim();
                textAdvertisingBackground = value;
                OnPropertyChanged("TextAdvertisingBackground");
            }
        }
        public string TextAdvertisingForeground
        {
            get { return textAdvertisingForeground; }
            set
            {
                value = value.Trim();
                textAdvertisingForeground = value;
                OnPropertyChanged("TextAdvertisingForeground");
            }
        }
        public string TextAdvertisingHref
        {
            get { return textAdvertisingHref; }
            set
            {
                value = value.Trim();
                textAdvertisingHref = value;
                OnPropertyChanged("TextAdvertisingHref");
            }
        }

        /// <summary>
        /// Holds the decoded BitmapImage that is shown as the banner, not a URL.
        /// </summary>
        public BitmapImage BannerAdvertisingImageURL
        {
            get { return bannerAdvertisingImageURL; }
            set
            {
                bannerAdvertisingImageURL = value;
                OnPropertyChanged("BannerAdvertisingImageURL");
            }
        }
        public string BannerAdvertisingHref
        {
            get { return bannerAdvertisingHref; }
            set
            {
                value = value.Trim();
                bannerAdvertisingHref = value;
                OnPropertyChanged("BannerAdvertisingHref");
            }
        }

        private string bannerAdvertisingVisibility = "Visible";
        /// <summary>
        /// A string such as "Visible" or "Collapsed", matching the names of WPF Visibility values
        /// so that a binding can use it.
        /// </summary>
        public string BannerAdvertisingVisibility
        {
            get { return bannerAdvertisingVisibility; }
            set
            {
                value = value.Trim();
                bannerAdvertisingVisibility = value;
                OnPropertyChanged("BannerAdvertisingVisibility");
            }
        }
        

        private void startShowAds()
        {
            setDefaultAds();

            // getConfigAndShowAds is async void and returns at its first await, so the refresh
            // timer below is armed before the config has arrived.
            getConfigAndShowAds();

            // Every updateConfigInterval milliseconds, both rotations are stopped and rebuilt from
            // a freshly fetched config.
            updateConfigTimer = new DispatcherTimer();
            updateConfigTimer.Tick += (sender, e) =>
            {
                getNewConfigAndShowAds();
            };
            updateConfigTimer.Interval = new TimeSpan(0, 0, 0, 0, updateConfigInterval);
            updateConfigTimer.IsEnabled = true;
        }
        private void getNewConfigAndShowAds()
        {
            // Each start creates a new rotation timer without touching the previous one, so
            // stopping first keeps the old timers from ticking alongside the new ones.
            stopShowAds();
            getConfigAndShowAds();
        }
        private async void getConfigAndShowAds()
        {
            // If every source fails, an empty config comes back and both rotations fall back to
            // their defaults.
            advertisingConfig = await getAdvertisingConfig();
            // Banners are downloaded before the banner rotation starts, because its tick indexes
            // bannerAdvertisingImages in step with the config's banners.
            saveBanners(advertisingConfig);
            startShowBannerAds();
            startShowTextAds();
        }
        private void setDefaultAds()
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // The System.Drawing resource image is written to memory as PNG, rewound and read
                // by a BitmapImage. OnLoad decodes everything during EndInit, so disposing the
                // stream at the end of the using block leaves the image intact.
                Resources.main_image.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                BannerAdvertisingImageURL = bitmapimage;
                // Sets the field rather than the property, so bound views get no change
                // notification for this href.
                bannerAdvertisingHref = "https://vendor.example/soft/product";
                bannerAdvertisingItemIndex = 0;
            }

        }

        private void saveBanners(JObject config)
        {
            // A config without banners leaves the images downloaded earlier in place; only a
            // non-empty list disposes and replaces them.
            if (config["banners"] != null && config["banners"].Count() > 0)
            {
                foreach (Image image in bannerAdvertisingImages)
                {
                    if (image != null) image.Dispose();
                }
                bannerAdvertisingImages.Clear();

                for (int i = 0; i < config["banners"].Count(); ++i)
                {
                    var url = config["banners"][i]["url"].ToString();
                    if (url != "")
                    {
                        // The relative url is appended to the image server that matches the config
                        // source that answered: source index 1 with url "/b1.png" gives
                        // imgServerUrl[1] + "/b1.png".
                        bannerAdvertisingImages.Add(saveImage(imgServerUrl[activeConfigURLIndex] + url));
                    }
                    else
                    {
                        // One entry a banner, null where there is no image, so the images stay in
                        // step with the banners of the config.
                        bannerAdvertisingImages.Add(null);
                    }
                }
            }
        }
        private Image saveImage(string url)
        {
            try
            {
                // The request is synchronous, so the call waits on the calling thread until the
                // image arrives or fails. Any failure is logged and leaves a null slot.
                using (WebResponse response = WebRequest.Create(url).GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (Image image = Image.FromStream(stream))
                {
                    // A copy, because the image read from a stream needs that stream open for as
                    // long as it lives.
                    return new Bitmap(image);
                }
            }
            catch (Exception ex)
            {
                App.Logs.add("ERROR", "Advertising", "Get banner image error: " + ex);
                return null;
            }
        }
        private void stopShowAds()
        {
            stopShowBannerAds();
            stopShowTextAds();
        }

        private void startShowBannerAds()
        {
            App.Logs.add("INFO", "Advertising", "Start show banner ads");
            try
            {
                bannerAdvertisingItemIndex = 0;
                // Without banners, no timer is created and the built-in banner is shown instead.
                if (advertisingConfig["banners"] != null && advertisingConfig["banners"].Count() > 0)
                {
                    bannerAdvertisingTimer = new DispatcherTimer();
                    bannerAdvertisingTimer.Tick += (sender, e) =>
                    {
                        // The entry's position in the config's banners array is also its position
                        // in bannerAdvertisingImages.
                        var config = (JObject)advertisingConfig["banners"][bannerAdvertisingItemIndex];

                        // A banner without an image is skipped.
                        if (bannerAdvertisingImages[bannerAdvertisingItemIndex] != null)
                        {
                            using (MemoryStream memory = new MemoryStream())
                            {
                                // Converts the stored System.Drawing image to a WPF BitmapImage
                                // through a BMP in memory; OnLoad again lets the stream be
                                // disposed right after EndInit.
                                bannerAdvertisingImages[bannerAdvertisingItemIndex].Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                                memory.Seek(0, SeekOrigin.Begin);
                                BitmapImage bitmapImage = new BitmapImage();
                                bitmapImage.BeginInit();
                                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                bitmapImage.StreamSource = memory;
                                bitmapImage.EndInit();

                                BannerAdvertisingImageURL = bitmapImage;
                                BannerAdvertisingHref = webHref((string)config["href"]);
                                // Each shown banner sets the delay to the next tick from its
                                // "timer" value in milliseconds. A skipped banner keeps the
                                // previous interval.
                                bannerAdvertisingTimer.Interval = new TimeSpan(0, 0, 0, 0, (int)config["timer"]);
                            }
                        }

                        // Wrap-around: with three banners the index goes 0, 1, 2, 0. Skipped
                        // banners advance the index too.
                        if (bannerAdvertisingItemIndex < advertisingConfig["banners"].Count() - 1) bannerAdvertisingItemIndex++;
                        else bannerAdvertisingItemIndex = 0;
                    };
                    // The first tick fires after 100 ms, so the first banner appears almost at
                    // once instead of after a full entry's timer.
                    bannerAdvertisingTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                    bannerAdvertisingTimer.IsEnabled = true;
                }
                else setDefaultAds();
            }
            catch (Exception ex)
            {
                // This catch covers the setup only; the tick runs later on the dispatcher, outside
                // this try.
                App.Logs.add("ERROR", "Advertising", "Start show ads error: " + ex);
            }
        }

        private void startShowTextAds()
        {
            App.Logs.add("INFO", "Advertising", "Start show text ads");
            try
            {
                textAdvertisingItemIndex = 0;
                if (advertisingConfig["ticker"] != null && advertisingConfig["ticker"].Count() > 0)
                {
                    textAdvertisingTimer = new DispatcherTimer();
                    textAdvertisingTimer.Tick += (sender, e) =>
                    {
                        // Each ticker entry is read for its text, background, textcolor, href and
                        // timer values.
                        var config = (JObject)advertisingConfig["ticker"][textAdvertisingItemIndex];
                        var background = (string)config["background"];
                        var textcolor = (string)config["textcolor"];

                        TextAdvertisingTitle = (string)config["text"];
                        // Colours may come with or without the hash: "FFE8E8E8" becomes
                        // "#FFE8E8E8", and any value that already contains "#" is kept as is.
                        TextAdvertisingBackground = background.IndexOf("#") != -1 ? background : "#" + background;
                        TextAdvertisingForeground = textcolor.IndexOf("#") != -1 ? textcolor : "#" + textcolor;
                        TextAdvertisingHref = webHref((string)config["href"]);
                        // The entry's timer, in milliseconds, is the delay before the next entry
                        // is shown.
                        textAdvertisingTimer.Interval = new TimeSpan(0, 0, 0, 0, (int)config["timer"]);

                        if (textAdvertisingItemIndex < advertisingConfig["ticker"].Count() - 1) textAdvertisingItemIndex++;
                        else textAdvertisingItemIndex = 0;
                    };
                    textAdvertisingTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                    textAdvertisingTimer.IsEnabled = true;
                }
                else
                {
                    // With no ticker entries, the text returns to the same defaults as the field
                    // initializers.
                    TextAdvertisingTitle = (string)Application.Current.TryFindResource("advObvorioTitle");
                    TextAdvertisingBackground = "#FFE8E8E8";
                    TextAdvertisingForeground = "#FF000000";
                    TextAdvertisingHref = "https://vendor.example/soft/product";
                    textAdvertisingItemIndex = 0;
                }
            }
            catch (Exception ex)
            {
                App.Logs.add("ERROR", "Advertising", "Show text ads error: " + ex);
            }
        }

        private static string webHref(string href)
        {
            Uri uri;
            if (href != null && Uri.TryCreate(href.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return href;
            return "https://vendor.example/soft/product";
        }

        private void stopShowBannerAds()
        {
            try
            {
                // Stopping and dropping the timer ends this rotation; the next start builds a new
                // timer with its own tick handler.
                bannerAdvertisingTimer.Stop();
                bannerAdvertisingTimer = null;
            }
            catch (Exception ex)
            {
                App.Logs.add("ERROR", "Advertising", "Stop show banner ads error: " + ex);
            }
        }
        private void stopShowTextAds()
        {
            try
            {
                textAdvertisingTimer.Stop();
                textAdvertisingTimer = null;
            }
            catch (Exception ex)
            {
                App.Logs.add("ERROR", "Advertising", "Stop show text ads error: " + ex);
            }
        }

        /// <summary>
        /// Tries each source in order and keeps the first that parses as a JSON object. A failed
        /// request comes back from SendGetRequest as null, which JObject.Parse rejects, so the loop
        /// moves on to the next source. If all sources fail, an empty object is returned and
        /// activeConfigURLIndex keeps its old value.
        /// </summary>
        public async Task<JObject> getAdvertisingConfig()
        {
            App.Logs.add("INFO", "Advertising", "Get advertising config...");
            JObject json = JObject.Parse("{}");
            for (int i = 0; i < configSources.Length; ++i)
            {
                try
                {
                    json = JObject.Parse(await SendGetRequest(configSources[i]));
                    activeConfigURLIndex = i;
                    break;
                }
                catch (Exception ex)
                {
                    App.Logs.add("ERROR", "Advertising", "Get ads config error: " + ex);
                }
            }
            return json;
        }
        /// <summary>
        /// Returns the response body whatever the status code, because GetAsync does not throw on
        /// error statuses. Network failures are logged and give null.
        /// </summary>
        public static async Task<string> SendGetRequest(string url)
        {
            try
            {
                using (var httpClient = new HttpClient())
                using (var result = await httpClient.GetAsync(url))
                {
                    return await result.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                App.Logs.add("ERROR", "Advertising", "HTTP request error: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Keeps the event's backing delegate field out of binary serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills prop with the calling member's name when it is omitted; the
        /// setters here pass their names explicitly.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName]string prop = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }


}
