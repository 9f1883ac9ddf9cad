/*
 * Edits the two percent values that scale the TURing image's width and height. They are loaded
 * from LoginSettings as strings and kept to digits by the typing and paste handlers. OK writes
 * them back with Save.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using EvlaBex;

namespace Configuration
{
    /// <summary>
    /// Interaction logic for ScaleTuringImage.xaml
    /// </summary>
    public partial class ScaleTuringImage : Window
    {
        public ScaleTuringImage()
        {
            InitializeComponent();
            using (LoginSettings settings = new LoginSettings())
            {
                txtWidth.Text = settings.TURingWidthScalePercent;
                txtHeight.Text = settings.TURingHeightScalePercent;
            }
        }

        private void Digits_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled blocks the typed text, so only digit characters get
            // through. A field left empty can still be saved.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        private void Digits_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            string input = e.DataObject.GetData(typeof(String)) as string;
            // A paste that carries no string, or holds any non-digit such as "1.5", is cancelled
            // whole rather than filtered.
            if (input == null || !Regex.IsMatch(input, "^[0-9]+$"))
            {
                e.CancelCommand();
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            using (LoginSettings settings = new LoginSettings())
            {
                settings.TURingWidthScalePercent = txtWidth.Text;
                settings.TURingHeightScalePercent = txtHeight.Text;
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
