using System.Windows;

namespace Configuration
{
    /// <summary>
    /// Interaction logic for StringEditor.xaml
    /// </summary>
    public partial class StringEditor : Window
    {
        public string Value { get; set; }

        /// <summary>
        /// True only when the dialog was closed with OK.
        /// </summary>
        public bool Updated { get; private set; }

        public StringEditor()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtValue.Text = Value;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Value = txtValue.Text;
            Updated = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
