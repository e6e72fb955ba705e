/*
 * Login dialog that prefills the saved URL and username, checks the input and authenticates
 * through a CrmRestManager on behalf of the parent main window. ParentMainWindow must be set
 * before the window loads, because the Loaded handler unchecks four of its progress menu items.
 * The URL is saved before the username and password are checked, so a failed login still updates
 * the stored URL. The username is saved only when both fields are non-blank, and the password is
 * never stored. A successful login checks the authentication item and closes the dialog, while a
 * failure leaves it open with a message.
 */
using System;
using System.Windows;
using CsvToCrmWpf.Properties;
using Serilog;

namespace CsvToCrmWpf
{
    /// <inheritdoc cref="Window" />
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow
    {
        public CrmRestManager CrmManager { get; set; }
        public MainWindow ParentMainWindow { get; set; }

        public LoginWindow()
        {
            InitializeComponent();
            Loaded += LoginWindow_Loaded;
            CrmManager = new CrmRestManager();
        }

        /// <summary>
        /// Fills in the stored url and username and resets the progress menu items.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UrlTextbox.Text = Settings.Default.CrmUrl ?? "";
            UsernameTextbox.Text = Settings.Default.Username ?? "";
            ParentMainWindow.MIAuthentication.IsChecked = false;
            ParentMainWindow.MICsv.IsChecked = false;
            ParentMainWindow.MIMapping.IsChecked = false;
            ParentMainWindow.MISchema.IsChecked = false;

            // When a URL is already known, focus goes straight to the password box.
            if (UrlTextbox.Text != "")
            {
                PasswordTextbox.Focus();
            }
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var url = UrlTextbox.Text.TrimEnd('/');
            var username = UsernameTextbox.Text;
            var password = PasswordTextbox.Password;
            if (Helper.CheckUrlValidity(url))
            {
                Settings.Default.CrmUrl = url;
                Settings.Default.Save();
            }
            else
            {
                LoginResultTextBlock.Text = "Invalid url.";
                return;
            }

            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                LoginResultTextBlock.Text = "Invalid login information.";
                return;
            }
            Settings.Default.Username = username;
            Settings.Default.Save();

            LoginResultTextBlock.Text = "Logging in...";
            // Login receives the values just saved to settings, which here equal url and username.
            if (CrmManager.Login(Settings.Default.CrmUrl, Settings.Default.Username, password, ParentMainWindow))
            {
                LoginResultTextBlock.Text = "Login data saved. Load schema next.";
                ParentMainWindow.Log("Login: " + username + " Url: " + url);
                ParentMainWindow.MIAuthentication.IsChecked = true;
                Close();
            }
            else
            {
                LoginResultTextBlock.Text = "Faulty login data.";
            }
        }
    }
}
