/*
 * Edits the list of trusted user names kept in LoginSettings. The list is loaded at construction
 * and bound to the list box. Add and Delete change it in memory and mark the window dirty, and
 * Apply, OK or a Yes at the closing prompt write it back through a fresh LoginSettings and clear
 * the dirty flag. Two flags work together: checkSettingsChanged stops dirty marking while Load
 * runs, and settingsChanged records unsaved edits for Window_Closing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EvlaBex;

namespace Configuration
{
    /// <summary>
    /// Lógica de interacción para TrustedUsersEditor.xaml
    /// </summary>
    public partial class TrustedUsersEditor : Window
    {
        /// <summary>
        /// Bound as the list box's ItemsSource, so the box shows changes to this list only after
        /// Items.Refresh.
        /// </summary>
        private List<string> users = new List<string>();
        private bool checkSettingsChanged = false;
        private bool settingsChanged = false;

        public TrustedUsersEditor()
        {
            InitializeComponent();
            this.Load();
        }

        private void Load()
        {
            checkSettingsChanged = false;
            using (LoginSettings settings = new LoginSettings())
            {
                // The list box binds to the list this property returns, and Save later writes this
                // same list object back.
                users = settings.TrustedUsers;
            }
            lbUsers.ItemsSource = users;

            // An empty list skips selecting the first item, which would fail on Items[0], but
            // still turns change tracking back on before returning.
            if (users.Count == 0)
            {
                checkSettingsChanged = true;
                return;
            }

            txtUserName.Text = "";
            lbUsers.SelectedItem = lbUsers.Items[0];
            checkSettingsChanged = true;
        }

        private void UpdateSettings(LoginSettings settings)
        {
            if (users != null)
            {
                settings.TrustedUsers = users;
            }
        }
        private void Save()
        {
            using (LoginSettings settings = new LoginSettings())
            {
                this.UpdateSettings(settings);
                settings.Save();
            }
            // Clearing the flag lets OK and later closes skip the unsaved-changes prompt.
            settingsChanged = false;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Save();
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            this.btnApply.IsEnabled = false;
            Save();     
            this.btnApply.IsEnabled = false;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            String user = txtUserName.Text;
            // Invalid names are not added, yet the text box is still cleared and the window is
            // marked dirty.
            if (CheckIfUserIsValid(user))
            {
                users.Add(user);
            }
            txtUserName.Text = "";
            lbUsers.Items.Refresh();
            SettingsChanged(sender, e);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            object user = lbUsers.SelectedItem;
            // Removes the selected name, refreshes, and repeats while the list box still reports a
            // selection, so any name still selected after a refresh is removed too.
            while (user != null)
            {
                users.Remove(user.ToString());
                lbUsers.Items.Refresh();
                user = lbUsers.SelectedItem;
            }
            SettingsChanged(sender, e);
        }

        private void lbUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lbUsers.SelectedItems.Count == 0)
            {
                this.btnDelete.IsEnabled = false;
                txtUserName.Text = "";
            }
            else
            {
                this.btnDelete.IsEnabled = true;
            }
        }

        private void SettingsChanged(object sender, EventArgs e)
        {
            if (!checkSettingsChanged)
            {
                return;
            }

            settingsChanged = true;
            this.btnApply.IsEnabled = true;
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (settingsChanged)
            {
                MessageBoxResult result = MessageBox.Show("There are unsaved changes, would you like to Save them?", "Warning unsaved settings", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                // Cancel keeps the window open, Yes saves before closing, and No falls through so
                // the window closes and the edits are dropped.
                switch (result)
                {
                    case MessageBoxResult.Cancel:
                        e.Cancel = true;
                        break;
                    case MessageBoxResult.Yes:
                        this.Save();
                        break;
                }
            }
        }


        private bool CheckIfUserIsValid(String user)
        {
            if (String.IsNullOrEmpty(user))
            {
                return false;
            }
            // Duplicates are found with the list's case-sensitive string match, so "Admin" and
            // "admin" are both accepted.
            if (users.Contains(user))
            {
                MessageBox.Show("User already exists");
                return false;
            }
            return true;
        }
    }
}
