/*
 * Exposes two commands that open an advertisement's text link or banner link in the default
 * browser. It also holds the advertisement list in a static property that all instances share.
 * Both commands take the clicked AdvertisingModel as their parameter and skip a link that is empty
 * or "/". Any other link goes to openWebLink, which launches only absolute http or https
 * addresses. Constructing a view model replaces the shared list with one default model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;

namespace MelvoRio
{
    //advertising upper block
    public class AdvertisingViewModel : INotifyPropertyChanged
    {
        //Class paramets
        public static List<AdvertisingModel> advertising { get; set; }

        //Text advertising link
        private RelayCommand openTextAdvertisingLink;
        /// <summary>
        /// Created on first read and cached in the field, so bindings reuse one command. The
        /// parameter must be an AdvertisingModel for the cast to succeed.
        /// </summary>
        public RelayCommand OpenTextAdvertisingLink
        {
            get
            {
                return openTextAdvertisingLink ??
                    (openTextAdvertisingLink = new RelayCommand(obj =>
                    {
                        AdvertisingModel text = (AdvertisingModel)obj;
                        if (text.TextAdvertisingHref != "" && text.TextAdvertisingHref != "/")
                        {
                            openWebLink(text.TextAdvertisingHref);
                        }
                    }));
            }
        }

        //Banner advertising link
        private RelayCommand openBannerAdvertisingLink;
        /// <summary>
        /// Same pattern as the text command, but it reads BannerAdvertisingHref.
        /// </summary>
        public RelayCommand OpenBannerAdvertisingLink
        {
            get
            {
                return openBannerAdvertisingLink ??
                    (openBannerAdvertisingLink = new RelayCommand(obj =>
                    {
                        AdvertisingModel banner = (AdvertisingModel)obj;
                        if (banner.BannerAdvertisingHref != "" && banner.BannerAdvertisingHref != "/")
                        {
                            openWebLink(banner.BannerAdvertisingHref);
                        }
                    }));
            }
        }

        //Opens an absolute http/https link in the default browser
        private static void openWebLink(string href)
        {
            Uri uri;
            // A relative address, another scheme such as file or mailto, or a null href fails this
            // test and is silently ignored.
            if (Uri.TryCreate(href, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(uri.AbsoluteUri);
            }
        }

        /// <summary>
        /// Because the list is static, each new view model discards whatever list an earlier
        /// instance or other code assigned.
        /// </summary>
        public AdvertisingViewModel()
        {
            //Default value
            advertising = new List<AdvertisingModel>
            {
                new AdvertisingModel()
            };
        }

        #region INotifyPropertyChange implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChange implementation
    }
}
