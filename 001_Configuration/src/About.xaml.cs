/*
 * Puts the credential provider key constant from LoginSettings and the executing assembly's
 * version into the About labels. OK closes the window.
 */
using System.Reflection;
using System.Windows;
using EvlaBex;

namespace Configuration
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            lbProduct.Content = LoginSettings.CRED_PROV_KEY;
            lbVersion.Content = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
