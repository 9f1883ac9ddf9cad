/*
 * Enrolls the signed-in user's password with the Windows Biometric Framework. OK first checks that
 * the password and its confirmation are equal and not empty. It then packs the user name and
 * password into a credential buffer with CredPackAuthenticationBuffer and hands that buffer to
 * WinBioSetCredential as a packed password credential. Each failure shows a message box and leaves
 * the window open; success closes it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;

namespace Configuration
{
    /// <summary>
    /// Interaction logic for PasswordBioEnroll.xaml: stores the signed-in user's Windows password
    /// as the biometric sign-in credential of the Windows Biometric Framework.
    /// </summary>
    public partial class PasswordBioEnroll : Window
    {
        private const int WINBIO_CREDENTIAL_PASSWORD = 1;
        private const int WINBIO_PASSWORD_PACKED = 2;

        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredPackAuthenticationBuffer(int dwFlags, string pszUserName, string pszPassword,
            byte[] pPackedCredentials, ref int pcbPackedCredentials);

        [DllImport("winbio.dll")]
        private static extern int WinBioSetCredential(int type, byte[] credential, UIntPtr credentialSize, int format);

        /// <summary>
        /// Read once when the window is created; the label and both native calls use this same
        /// name.
        /// </summary>
        private readonly string userName = WindowsIdentity.GetCurrent().Name;

        public PasswordBioEnroll()
        {
            InitializeComponent();
            lbUser.Content = "User: " + userName;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtPassword.Password) || txtPassword.Password != txtConfirm.Password)
            {
                MessageBox.Show("The passwords are empty or do not match.", "Enroll");
                return;
            }
            // The first call only reports the size of the packed credential.
            int size = 0;
            // The result of this call is not checked; only the size it writes back is used to
            // allocate the buffer.
            CredPackAuthenticationBuffer(0, userName, txtPassword.Password, null, ref size);
            var packed = new byte[size];
            if (!CredPackAuthenticationBuffer(0, userName, txtPassword.Password, packed, ref size))
            {
                // Without an argument, Win32Exception takes the last error, which SetLastError =
                // true keeps from the failed pack call.
                MessageBox.Show("The password could not be enrolled: " + new Win32Exception().Message, "Enroll");
                return;
            }
            int hr = WinBioSetCredential(WINBIO_CREDENTIAL_PASSWORD, packed, (UIntPtr)size, WINBIO_PASSWORD_PACKED);
            // WinBioSetCredential returns an HRESULT, and zero means success. An hr of -1 would
            // print as "(0xFFFFFFFF)" after the message text.
            if (hr != 0)
            {
                MessageBox.Show("The password could not be enrolled: " + new Win32Exception(hr).Message + " (0x" + hr.ToString("X8") + ")", "Enroll");
                return;
            }
            MessageBox.Show("The password was enrolled for " + userName + ".", "Enroll");
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
