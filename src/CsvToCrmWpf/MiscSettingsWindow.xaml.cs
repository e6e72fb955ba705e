/*
 * Lets the user edit the CSV parsing and upload options. On load the controls are filled from the
 * application settings. SaveButton_Click rejects blank delimiters, writes each option into the
 * settings and mirrors it into ParentMainWindow.Config, then saves the settings and closes, so
 * closing any other way discards the edits. Test mode overrides the update and create choices,
 * both in the toggle handlers and again on save. ParentMainWindow must be set before Save is
 * clicked.
 */
using System.Windows;

namespace CsvToCrmWpf
{
    /// <summary>
    /// Interaction logic for MiscSettingsWindow.xaml
    /// </summary>
    public partial class MiscSettingsWindow
    {
        public MainWindow ParentMainWindow { get; set; }
       
        public MiscSettingsWindow()
        {
            InitializeComponent();
            Loaded += MiscSettingsWindow_Loaded;
        }

        private void MiscSettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var setDelimiters = Properties.Settings.Default.SetDelimiters;
            DelimitersTextBox.Text = Helper.GetStringCollectionAsString(setDelimiters);

            var commentTokens = Properties.Settings.Default.CommentTokens;
            CommentsTextBox.Text = Helper.GetStringCollectionAsString(commentTokens);
            
            // TestBox is assigned before the Update, Create and AllowNull boxes, so the stored
            // values of those three win over anything the test-mode toggle handlers set on them.
            QuotesBox.IsChecked = Properties.Settings.Default.HasFieldsEnclosedInQuotes;
            SkipHeaderBox.IsChecked = Properties.Settings.Default.SkipHeaderLine;
            InterruptBox.IsChecked = Properties.Settings.Default.InterruptOnError;
            TestBox.IsChecked = Properties.Settings.Default.TestMode;
            UpdateBox.IsChecked = Properties.Settings.Default.UpdateCrm;
            CreateBox.IsChecked = Properties.Settings.Default.CreateToCrm;
            AllowNullBox.IsChecked = Properties.Settings.Default.AllowNullUpload;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var delimiters = DelimitersTextBox.Text;
            var comments = CommentsTextBox.Text;

            // Only delimiters are required; a blank comment field is accepted and still converted
            // and saved.
            if (string.IsNullOrWhiteSpace(delimiters))
            {
                MessageBox.Show("Delimiters cannot be empty.", "Error in Settings", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Each setting is written first and Config then reads it back from the settings, so
            // both hold the same value.
            Properties.Settings.Default.SetDelimiters = Helper.StringToStringCollection(delimiters);
            ParentMainWindow.Config.SetDelimiters = Properties.Settings.Default.SetDelimiters;

            Properties.Settings.Default.CommentTokens = Helper.StringToStringCollection(comments);
            ParentMainWindow.Config.CommentTokens = Properties.Settings.Default.CommentTokens;

            // An indeterminate (null) checkbox counts as true for these four options. For Update
            // and Create below, null means false instead.
            Properties.Settings.Default.HasFieldsEnclosedInQuotes = QuotesBox.IsChecked ?? true;
            ParentMainWindow.Config.HasFieldsEnclosedInQuotes = Properties.Settings.Default.HasFieldsEnclosedInQuotes;

            Properties.Settings.Default.SkipHeaderLine = SkipHeaderBox.IsChecked ?? true;
            ParentMainWindow.Config.SkipHeaderLine = Properties.Settings.Default.SkipHeaderLine;

            Properties.Settings.Default.InterruptOnError = InterruptBox.IsChecked ?? true;
            ParentMainWindow.Config.InterruptOnError = Properties.Settings.Default.InterruptOnError;

            Properties.Settings.Default.AllowNullUpload = AllowNullBox.IsChecked ?? true;
            ParentMainWindow.Config.AllowNullUpload = Properties.Settings.Default.AllowNullUpload;

            // Test mode wins over the other two boxes. For example, Test checked together with
            // Update and Create still stores UpdateCrm=false, CreateToCrm=false and TestMode=true.
            // A null Test box counts as unchecked.
            if (TestBox.IsChecked == null || TestBox.IsChecked == false)
            {
                if (UpdateBox.IsChecked != null)
                {
                    Properties.Settings.Default.UpdateCrm = (bool)UpdateBox.IsChecked;
                    ParentMainWindow.Config.UpdateCrm = Properties.Settings.Default.UpdateCrm;
                }
                else
                {
                    Properties.Settings.Default.UpdateCrm = false;
                    ParentMainWindow.Config.UpdateCrm = false;
                }

                if (CreateBox.IsChecked != null)
                {
                    Properties.Settings.Default.CreateToCrm = (bool)CreateBox.IsChecked;
                    ParentMainWindow.Config.CreateToCrm = Properties.Settings.Default.CreateToCrm;
                }
                else
                {
                    Properties.Settings.Default.CreateToCrm = false;
                    ParentMainWindow.Config.CreateToCrm = false;
                }

                Properties.Settings.Default.TestMode = false;
                ParentMainWindow.Config.TestMode = false;
            }
            else
            {
                Properties.Settings.Default.UpdateCrm = false;
                ParentMainWindow.Config.UpdateCrm = Properties.Settings.Default.UpdateCrm;

                Properties.Settings.Default.CreateToCrm = false;
                ParentMainWindow.Config.CreateToCrm = Properties.Settings.Default.CreateToCrm;

                Properties.Settings.Default.TestMode = true;
                ParentMainWindow.Config.TestMode = true;
            }

            // Settings are persisted only after every value is assigned; the early return above
            // leaves both settings and Config untouched.
            Properties.Settings.Default.Save();
            Close();
        }

        /// <summary>
        /// Clears and locks Update, Create and AllowNull, so a test run cannot be saved with any of
        /// them on.
        /// </summary>
        private void TestBox_Checked(object sender, RoutedEventArgs e)
        {
            UpdateBox.IsChecked = false;
            UpdateBox.IsEnabled = false;

            CreateBox.IsChecked = false;
            CreateBox.IsEnabled = false;

            AllowNullBox.IsEnabled = false;
            AllowNullBox.IsChecked = false;
        }

        /// <summary>
        /// Re-enables all three boxes but re-ticks only Update and Create; AllowNull stays unticked
        /// until the user ticks it again.
        /// </summary>
        private void TestBox_UnChecked(object sender, RoutedEventArgs e)
        {
            UpdateBox.IsChecked = true;
            UpdateBox.IsEnabled = true;

            CreateBox.IsChecked = true;
            CreateBox.IsEnabled = true;

            AllowNullBox.IsEnabled = true;
        }
    }
}
