/*
 * Shows the logging level and log folder. The constructor reads both from a LoginSettings
 * instance. OK writes them back through a new instance and its Save. Cancel closes without
 * writing.
 */
using System.Windows;
using EvlaBex;

namespace Configuration
{
    /// <summary>
    /// Interaction logic for Logging.xaml
    /// </summary>
    public partial class Logging : Window
    {
        public Logging()
        {
            InitializeComponent();
            using (LoginSettings settings = new LoginSettings())
            {
                // The items stand in the order of Logger's levels, 0 (none) to 4 (TRACE).
                int level;
                // A stored level that is not an integer selects item 0. The selected index is
                // stored back as its string, so the fourth item saves as "3".
                cbLoggingLevel.SelectedIndex = int.TryParse(settings.LoggingLevel, out level) ? level : 0;
                txtLoggingLocation.Text = settings.LoggingLocation;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            using (LoginSettings settings = new LoginSettings())
            {
                settings.LoggingLevel = cbLoggingLevel.SelectedIndex.ToString();
                settings.LoggingLocation = txtLoggingLocation.Text;
                settings.Save();
            }
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
