namespace MelvoRio
{
    /// <summary>
    /// Licence gate (App.Auth): the paid parts need a key that the licence server accepts.
    /// </summary>
    public class AuthModule
    {
        /// <summary>
        /// Asks the licence server about the stored key; an empty key is never sent.
        /// </summary>
        public bool isAuth()
        {
            string password = Properties.Settings.Default.password;
            return !string.IsNullOrEmpty(password) && LicenceServer.check(password);
        }

        public void showAuthForm()
        {
            Auth authForm = new Auth();
            authForm.ShowDialog();
        }
    }
}
