/*
 * Gates access to the trusted-user editor behind a super-user password. Pressing Return or OK
 * hashes the typed password with MD5 into lowercase hex and compares it, ignoring case, with the
 * hash held by LoginSettings. On a match this window hides and opens TrustedUsersEditor as a modal
 * dialog it owns; otherwise a message box says which check failed. CheckSuperUser lets a caller
 * ask beforehand whether any stored password exists.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Windows.Input;
using EvlaBex;

namespace Configuration
{
    /// <summary>
    /// Lógica de interacción para SuperUserCredential.xaml
    /// </summary>
    public partial class SuperUserCredential : Window
    {
        public SuperUserCredential()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns true only when LoginSettings holds a non-null, non-empty password value; the
        /// password itself is not checked here.
        /// </summary>
        public bool CheckSuperUser()
        {
            using (LoginSettings settings = new LoginSettings())
            {
                if ((settings.SuperUserPassword != null) && (!"".Equals(settings.SuperUserPassword)))
                {
                    return true;
                }
            }
            return false;
        }

        private void OnKeyDownHandler(object sender, EventArgs e)
        {
            // Relies on the default ToString returning the full type name, so the cast below runs
            // only for a KeyEventArgs instance.
            if ("System.Windows.Input.KeyEventArgs".Equals(e.ToString()))
            {
                if (((KeyEventArgs)e).Key == Key.Return)
                {
                    callTrustedUsersEditor();
                }
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            callTrustedUsersEditor();
        }

        private void callTrustedUsersEditor()
        {
            if ((txtPassword.Password != null) && (!"".Equals(txtPassword.Password)))
            {
                string hash = GetMd5Hash(txtPassword.Password);
                using (LoginSettings settings = new LoginSettings())
                {
                    if ((settings.SuperUserPassword != null) && !("".Equals(settings.SuperUserPassword)))
                    {
                        if (VerifyMd5Hash(hash, settings.SuperUserPassword))
                        {
                            // The window hides rather than closes before the editor opens, and
                            // ShowDialog blocks until the editor is closed.
                            Hide();
                            TrustedUsersEditor creds = new TrustedUsersEditor();
                            creds.Owner = this;
                            creds.ShowDialog();
                        }
                        else
                        {
                            MessageBox.Show("Password not match.");
                        }
                    }
                    else
                    {
                        MessageBox.Show("Password not found.");
                    }
                }
            }
            else
            {
                MessageBox.Show("Password required.");
            }
        }

        private static string GetMd5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder result = new StringBuilder();
                byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                for (int i = 0; i < data.Length; i++)
                {
                    // Each of the 16 hash bytes becomes two lowercase hex digits, e.g. 0x0A gives
                    // "0a", for a 32-character string.
                    result.Append(data[i].ToString("x2"));
                }
                return result.ToString();
            }
        }

        private static bool VerifyMd5Hash(string hashOfInput, string hashOriginal)
        {
            // The ordinal ignore-case comparison lets a stored hash written in uppercase hex still
            // match the lowercase output of GetMd5Hash.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            if (0 == comparer.Compare(hashOfInput, hashOriginal))
                return true;
            else
                return false;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
    }
}
