/*
 * A WPF settings window that loads login settings from LoginSettings into its controls, tracks
 * edits, and writes them back on OK, Apply, export or a "Yes" at close. Load and Save mirror each
 * other: stored lower-case keys such as "smsondemand" map to combo labels such as "On Demand" and
 * back. The form keeps a few flags and a protocol bit mask that the load, change handlers, test
 * and save steps all read. checkSettingsChanged is cleared while controls are filled, so that
 * filling them does not count as a user edit. When the DirectAccess service is installed, its tab
 * is shown and Save also changes that service's start mode and running state.
 */
using Microsoft.Win32;
using EvlaBex;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using System.ComponentModel;

namespace Configuration
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Service name matched exactly against ServiceController.ServiceName when looking for the
        /// DirectAccess service.
        /// </summary>
        private const string DA_SERVICE_NAME = "AuthControlDirectAccess";

        /// <summary>
        /// Bit flags stored as an int in LoginSettings.SecurityProtocol; for example SSL3 | TLS12
        /// is 0x01 | 0x08 = 9, and 0 means no protocol ticked.
        /// </summary>
        [Flags]
        public enum SecureProtocol
        {
            None  = 0,
            SSL3  = 0x01,
            TLS1  = 0x02,
            TLS11 = 0x04,
            TLS12 = 0x08
        }

        /// <summary>
        /// Items for cbAuthenticationMethod, in display order. The labels must match the strings in
        /// the Load and Save switches and in AuthenticationMethodChanged exactly, or a choice falls
        /// through to "None".
        /// </summary>
        private readonly string[] credentialTypes = { "PINpad", "TURing", "On Demand", "Push", "Other Two Factor", "Fingerprint", "None" };

        public MainWindow()
        {
            // Kept false until Window_Loaded has finished, so DirectAccessRequirements ignores
            // selection events raised while the window is being built.
            configurationComplete = false;
            InitializeComponent();
        }

        /// <summary>
        /// Attaches the combo handlers first, then fills the form. Afterwards it clears
        /// settingsChanged, because Load can run handlers that call SettingsChanged, and it opens
        /// configurationComplete last.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            configurationComplete = false;
            // Each combo gets both SelectionChanged and DropDownClosed handlers, so the dependent
            // controls and the dirty flag are refreshed whichever of the two fires.
            cbAuthenticationMethod.SelectionChanged += cbAuthenticationMethod_SelectionChanged;
            cbAuthenticationMethod.DropDownClosed += cbAuthenticationMethod_DropDownClosed;
            cbBiometricRead.SelectionChanged += cbBiometricRead_SelectionChanged;
            cbBiometricRead.DropDownClosed += cbBiometricRead_DropDownClosed;
            Load();
            // Resets the dirty flag after the initial fill, so closing straight away does not ask
            // to save.
            settingsChanged = false;
            configurationComplete = true;
        }

        /// <summary>
        /// Queries the service list again on every read. Load and Save therefore see the machine's
        /// state at the moment they run.
        /// </summary>
        private static bool IsDirectAccessServiceInstalled
        {
            get { return DirectAccessService != null; }
        }

        /// <summary>
        /// Returns null when no service carries DA_SERVICE_NAME. Each access enumerates all
        /// installed services again and returns a new controller.
        /// </summary>
        private static ServiceController DirectAccessService
        {
            get
            {
                return ServiceController.GetServices().FirstOrDefault(service => service.ServiceName == DA_SERVICE_NAME);
            }
        }

        /// <summary>
        /// While false, SettingsChanged and tLSVersionChanged_Checked do nothing. Load turns it off
        /// before it sets any control and back on at its very end.
        /// </summary>
        private bool checkSettingsChanged;
        /// <summary>
        /// Set by user edits and cleared by Save and after the initial load. Window_Closing prompts
        /// only while it is true.
        /// </summary>
        private bool settingsChanged;
        private bool configurationComplete;
        /// <summary>
        /// True for Windows versions 6.0 and 6.1, where the TLS 1.1/1.2 boxes and the PINpad item
        /// are disabled and PINpad or Native selections are treated as "none".
        /// </summary>
        private bool isOldOs;

        /// <summary>
        /// Current protocol mask, shared by Load, tLSVersionChanged_Checked, TestConnection and
        /// Save. The test uses this field, not the check boxes directly.
        /// </summary>
        private SecureProtocol protocol;

        /// <summary>
        /// Loads from a fresh LoginSettings and disposes it once the controls have been filled.
        /// </summary>
        private void Load()
        {
            using (var settings = new LoginSettings()) {
                Load(settings);
            }
        }

        /// <summary>
        /// Fills every control from the given settings. ImportSettings_MenuItem_Click calls it too,
        /// so it has to be safe to run again on a form that is already populated.
        /// </summary>
        private void Load(LoginSettings settings)
        {
            // Suppresses dirty tracking until the last line, so the property sets below do not
            // enable Apply.
            checkSettingsChanged = false;
            var version = Environment.OSVersion.Version;
            // For example, version 6.1 gives true, while 6.2 or 10.0 gives false.
            isOldOs = version.Major == 6 && version.Minor < 2;
            // Clearing and rebuilding the items keeps a repeated Load, such as after an import,
            // from adding duplicate entries.
            cbAuthenticationMethod.Items.Clear();
            foreach (string credentialType in credentialTypes)
            {
                cbAuthenticationMethod.Items.Add(new ComboBoxItem { Content = credentialType });
            }
            // On an old OS only the controls are disabled here. The stored protocol bits and
            // credential stay as they are, and the switches below map them.
            if (isOldOs) {
                lTLS12.IsEnabled = false;
                cbTLS12.IsEnabled = false;
                lTLS11.IsEnabled = false;
                cbTLS11.IsEnabled = false;
                // The items are filled above as ComboBoxItem, so PINpad can be disabled here on
                // every Load.
                foreach (ComboBoxItem item in cbAuthenticationMethod.Items) {
                    if (item.Content.ToString().ToLower() == "pinpad") {
                        item.IsEnabled = false;
                    }
                }
            }

            txtSwivelIP.Text = settings.RennenoIP;
            txtSwivelPort.Text = settings.RennenoPort;
            txtSwivelContext.Text = settings.RennenoContext;
            txtSwivelSecret.Password = settings.RennenoSecret;
            txtSwivelSSOPort.Text = settings.RennenoSSOPort;
            txtSwivelSSOContext.Text = settings.RennenoSSOContext;
            cbSwivelSSL.IsChecked = settings.RennenoSSL;
            cbSwivelAcceptSelfSignedCerts.IsChecked = settings.RennenoAllowSelfCert;
            txtOneTouchTimeout.Text = settings.OneTouchTimeout;
            
            // Matches the stored lower-case key. Anything not listed, including null or "none",
            // shows "None"; a stored "pinpad" also shows "None" on an old OS.
            switch (settings.SelectedCredential)
            {
                case "pinpad":
                    cbAuthenticationMethod.Text = isOldOs ? "None" : "PINpad";
                    break;
                case "turing":
                    cbAuthenticationMethod.Text = "TURing";
                    break;
                case "smsondemand":
                    cbAuthenticationMethod.Text = "On Demand";
                    break;
                case "requestless":
                    cbAuthenticationMethod.Text = "Other Two Factor";
                    break;
                case "push":
                    cbAuthenticationMethod.Text = "Push";
                    break;
                case "fingerprint":
                    cbAuthenticationMethod.Text = "Fingerprint";
                    break;
                default:
                    cbAuthenticationMethod.Text = "None";
                    break;
            }

            // "native" becomes "None" on an old OS, and any unknown or empty value also shows
            // "None".
            switch (settings.BiometricRead)
            {
                case "native":
                    cbBiometricRead.Text = isOldOs ? "None" : "Native";
                    break;
                case "nitgen":
                    cbBiometricRead.Text = "NitGen";
                    break;
                default:
                    cbBiometricRead.Text = "None";
                    break;
            }
            // The enroll button is shown only for the Native reader, matching what
            // cbBiometricRead_SelectionChanged does on later changes.
            btnNewEnroll.Visibility = "Native".Equals(cbBiometricRead.Text) ? Visibility.Visible : Visibility.Hidden;

            // The stored int is cast straight to the flag enum. For example, 10 gives TLS1 |
            // TLS12, so the TLS 1.0 and TLS 1.2 boxes are ticked (TLS 1.2 only when not isOldOs).
            protocol = (SecureProtocol)settings.SecurityProtocol;
            cbSSL3.IsChecked = (protocol & SecureProtocol.SSL3) != 0;
            cbTLS10.IsChecked = (protocol & SecureProtocol.TLS1) != 0;
            cbTLS11.IsChecked = (!isOldOs && (protocol & SecureProtocol.TLS11) != 0);
            cbTLS12.IsChecked = (!isOldOs && (protocol & SecureProtocol.TLS12) != 0);

            cbTestMode.IsChecked = settings.TestMode;
            cbIgnoreDomainPrefix.IsChecked = settings.IgnoreDomainPrefix;
            cbIgnoreDomainSuffix.IsChecked = settings.IgnoreDomainSuffix;
            cbAllowUnknownUsersOnline.IsChecked = settings.AllowUnknownUsersOnline;
            cbAllowUnknownUsersOffline.IsChecked = settings.AllowUnknownUsersOffline;
            cbRequireForUnlockScreen.IsChecked = settings.RequireForLockScreen;
            cbRemoteOnly.IsChecked = settings.RemoteOnly;
            cbPasswordCaching.IsChecked = settings.PasswordCaching;
            cbAllowDefaultAuthentication.IsChecked = settings.AllowDefaultAuthentication;
            cbAllowOfflineAuthentication.IsChecked = settings.AllowOfflineAuthentication;
            // The fail option is derived rather than stored: it is ticked exactly when neither
            // default nor offline authentication is allowed.
            cbFailAuthentication.IsChecked = (!settings.AllowDefaultAuthentication && !settings.AllowOfflineAuthentication);
            cbBiometricIdentification.IsChecked = settings.BiometricIdentification;
            cbCheckNetworkChanged.IsChecked = settings.CheckNetworkChanged;

            // When the service is missing, the DirectAccess tab is collapsed and none of its
            // controls are loaded.
            var daInstalled = IsDirectAccessServiceInstalled;
            tabDA.Visibility = daInstalled ? Visibility.Visible : Visibility.Collapsed;
            if (daInstalled)
            {
                // With no default case, an unrecognised stored credential leaves the combo's
                // current text unchanged.
                switch (settings.DirectAccessCredential)
                {
                    case "requestless":
                        cbDirectAccessAuthenticationMethod.Text = "Other Two Factor";
                        break;
                    case "smsondemand":
                        cbDirectAccessAuthenticationMethod.Text = "On Demand";
                        break;
                    case "push":
                        cbDirectAccessAuthenticationMethod.Text = "Push";
                        break;
                }

                // Each mode selects the combo index that SetDirectAccessDelay and Save rely on: 0
                // is Never, 1 is Always, 2 is AtInterval.
                switch (settings.DirectAccess)
                {
                    case LoginSettings.DirectAccessMode.Never:
                        cbAlwaysUseDA.SelectedIndex = 0;
                        DisableDirectAccess(null, null);
                        break;
                    case LoginSettings.DirectAccessMode.Always:
                        cbAlwaysUseDA.SelectedIndex = 1;
                        EnableDirectAccess(null, null);
                        break;
                    case LoginSettings.DirectAccessMode.AtInterval:
                        cbAlwaysUseDA.SelectedIndex = 2;
                        EnableDirectAccess(null, null);
                        // The interval is stored in minutes and shown in the largest unit that
                        // divides it evenly.
                        var daInterval = settings.DirectAccessInterval;
                        // For example, 2880 is divisible by 60, giving 48 hours, and 48 divides by
                        // 24, giving 2 days (index 2). The value 90 stays at 90 minutes (index 0),
                        // and 0 comes out as 0 days.
                        if (daInterval % 60 == 0)
                        {
                            daInterval /= 60;
                            if (daInterval % 24 == 0)
                            {
                                daInterval /= 24;
                                cbDADelayUnits.SelectedIndex = 2;
                            }
                            else cbDADelayUnits.SelectedIndex = 1;
                        }
                        else cbDADelayUnits.SelectedIndex = 0;
                        txtDADelayTime.Text = daInterval.ToString();
                        break;
                }

                txtNLS.Text = settings.DirectAccessNetworkLocationServer;
                txtDADomainName.Text = settings.DirectAccessDomainName;
                txtInternetUrl.Text = settings.DirectAccessInternetUrl;
            }

            // An empty default domain is filled from the current user's domain on the settings
            // object. The menu header then shows that domain.
            if (string.IsNullOrEmpty(settings.DefaultDomain)) settings.DefaultDomain = Environment.UserDomainName;
            if (!string.IsNullOrEmpty(settings.DefaultDomain)) DefaultDomainMenuItem.Header = "_Domain (" + settings.DefaultDomain + ")";

            // From here on, control changes count as user edits.
            checkSettingsChanged = true;
        }

        /// <summary>
        /// Saves, then closes. Window_Closing will not prompt, because Save cleared
        /// settingsChanged.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Save();
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Apply is disabled before saving and is enabled again by the next SettingsChanged call.
        /// </summary>
        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            btnApply.IsEnabled = false;
            Save();
        }

        /// <summary>
        /// Rejects any typed text that is not all digits; for example, "a" is marked handled and
        /// never reaches the box.
        /// </summary>
        private void txtOneTouchTimeout_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        /// <summary>
        /// Cancels a paste unless it is plain text made only of digits. "123" is accepted, while
        /// "12a", an empty string or non-text data is refused.
        /// </summary>
        private void txtOneTouchTimeout_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String))) {
                string input = (String)e.DataObject.GetData(typeof(String));
                if (input == null || !Regex.IsMatch(input, "^[0-9]+$")) {
                    e.CancelCommand();
                }
            } else {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// The shared dirty-marking handler. Control handlers call it at their end, and it does
        /// nothing while Load is running.
        /// </summary>
        private void SettingsChanged(object sender, EventArgs e)
        {
            if (!checkSettingsChanged) return;
            settingsChanged = true;
            btnApply.IsEnabled = true;
        }

        /// <summary>
        /// TestConnection reports its own failures, so this catch only sees exceptions thrown
        /// outside its inner try, such as from building the URL.
        /// </summary>
        private void btnTestConnection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TestConnection();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                MessageBox.Show("There was an error while testing the connection.\nplease make sure the settings you have entered are correct and there is nothing blocking the connection to Swivel.\n" + ex.Message, "Swivel connection Test");
            }
        }

        /// <summary>
        /// Posts a minimal request to the authentication server built from the current, unsaved
        /// form values, and shows one message box describing the result.
        /// </summary>
        private void TestConnection()
        {
            StringBuilder url = new StringBuilder();
            url.Append(cbSwivelSSL.IsChecked.Value ? "https://" : "http://");
            url.Append(txtSwivelIP.Text);
            url.Append(":");
            url.Append(txtSwivelPort.Text);
            url.Append(@"/");
            url.Append(txtSwivelContext.Text);
            url.Append(@"/AgentXML");
            string message;
            try
            {
                // ServicePointManager settings are process-wide, so they stay in effect for any
                // later request made by this process.
                if (cbSwivelAcceptSelfSignedCerts.IsChecked.Value)
                {
                    ServicePointManager.ServerCertificateValidationCallback = SelfSignedCertificateValidator;
                }
                else {
                    ServicePointManager.ServerCertificateValidationCallback = StrictCertificateValidator;
                }

                // SystemDefault is zero, so with no boxes ticked the OS chooses the protocols.
                // Otherwise the result is exactly the OR of the ticked ones; for example, TLS1 |
                // TLS12 becomes Tls | Tls12.
                SecurityProtocolType prots = SecurityProtocolType.SystemDefault;
                if ((protocol & SecureProtocol.SSL3) != 0) prots |= SecurityProtocolType.Ssl3;
                if ((protocol & SecureProtocol.TLS1) != 0) prots |= SecurityProtocolType.Tls;
                if ((protocol & SecureProtocol.TLS11) != 0) prots |= SecurityProtocolType.Tls11;
                if ((protocol & SecureProtocol.TLS12) != 0) prots |= SecurityProtocolType.Tls12;

                ServicePointManager.SecurityProtocol = prots;

                // WebRequest.Create throws UriFormatException for a malformed URL, which is
                // handled by the matching catch below.
                var wr = (HttpWebRequest)WebRequest.Create(url.ToString());
                wr.Method = "POST";

                using (StreamWriter sw = new StreamWriter(wr.GetRequestStream()))
                {
                    // The body asks whether a placeholder user exists. The server's answer mainly
                    // shows whether the agent secret is accepted.
                    sw.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    sw.Write("<SASRequest><Action>exists</Action><Username>dummy</Username><Secret>");
                    // Escape turns characters such as < and & in the secret into entities, so the
                    // XML stays well formed.
                    sw.Write(System.Security.SecurityElement.Escape(txtSwivelSecret.Password));
                    sw.Write("</Secret></SASRequest>");
                }

                // HttpWebRequest raises WebException for error statuses, so many non-OK results
                // arrive in the WebException catch rather than in the else branch below.
                using (var response = (HttpWebResponse)wr.GetResponse())
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var str = response.GetResponseStream();
                    if (str == null)
                    {
                        message = "Swivel connection response was empty";
                    } else {
                        using (var sr = new StreamReader(str))
                        {
                            var xmlString = sr.ReadToEnd();
                            try
                            {
                                var xmlDoc = new XmlDocument();
                                xmlDoc.LoadXml(xmlString);

                                var root = xmlDoc.DocumentElement;
                                if (root == null)
                                {
                                    throw new XmlException("Empty document");
                                }
                                // A root with no Error child, or one with an empty Error text,
                                // counts as a successful test.
                                var errorNode = root["Error"];
                                if (errorNode == null)
                                {
                                    message = "Swivel Connection settings are correct";
                                }
                                else
                                {
                                    var error = errorNode.InnerText;
                                    // AGENT_ERROR_UNAUTHORIZED gets its own hint; any other
                                    // non-empty error text is quoted back to the user.
                                    if (!"".Equals(error))
                                    {
                                        if ("AGENT_ERROR_UNAUTHORIZED".Equals(error))
                                        {
                                            message = "Either the Swivel agent has not been defined, or the secret is wrong";
                                        } else {
                                            message = "The following error was received from Swivel: \"" + error + "\"";
                                        }
                                    } else {
                                        message = "Swivel Connection settings are correct";
                                    }
                                }
                            }
                            catch (XmlException)
                            {
                                // Any parse failure, or a document with no root element, is
                                // reported as an invalid response.
                                message = "The Swivel server returned an invalid response";
                            }
                        }
                    }
                }
                else {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        message = "The context \"" + txtSwivelContext.Text + "\" cannot be found";
                    }
                    else
                    {
                        message = "The request returned an error status: \"" + response.StatusCode + ": " + response.StatusDescription + "\"";
                    }
                }
            } catch (WebException ex)
            {
                // Maps the failure kind to a hint. Any status not listed, such as ConnectFailure,
                // falls to the generic message.
                switch (ex.Status) {
                    case WebExceptionStatus.Timeout:
                        message = "Unable to contact the Swivel server";
                        break;
                    case WebExceptionStatus.NameResolutionFailure:
                        message = "Unable to identify the server \"" + txtSwivelIP.Text + "\"";
                        break;
                    case WebExceptionStatus.TrustFailure:
                        message = "The server certificate is not valid, and you have not checked the option to accept self-signed certificates";
                        break;
                    // ProtocolError is raised for HTTP error statuses, and it is shown with the
                    // same context-not-found text as the NotFound branch.
                    case WebExceptionStatus.ProtocolError:
                        message = "The context \"" + txtSwivelContext.Text + "\" cannot be found";
                        break;
                    default:
                        message = "An error occurred connecting to the Swivel server";
                        break;
                }
            } catch (UriFormatException)
            {
                message = "The URL \"" + url + "\" is not valid";
            } catch (Exception ex)
            {
                message = "An unexpected error occurred: " + ex;
            }
            MessageBox.Show(message, "Swivel connection Test");
        }

        /// <summary>
        /// Used when self-signed certificates are allowed. A certificate passes if it has no policy
        /// errors, or if every chain status is either NoError or UntrustedRoot.
        /// </summary>
        private bool SelfSignedCertificateValidator(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None) return true;
            // A missing certificate or a missing chain is refused outright, before the chain is
            // examined.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0 || chain == null) return false;
            // All() is true for an empty ChainStatus array, so a chain with no status entries
            // passes.
            return chain.ChainStatus.All(status => status.Status == X509ChainStatusFlags.NoError || status.Status == X509ChainStatusFlags.UntrustedRoot);
        }

        /// <summary>
        /// Used when self-signed certificates are not allowed: a certificate passes only when there
        /// are no policy errors at all.
        /// </summary>
        private bool StrictCertificateValidator(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private void cbAuthenticationMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The Text may still show the old item during SelectionChanged, so the selected item's
            // label is used; the drop-down close applies the Text, which then shows the choice.
            AuthenticationMethodChanged((cbAuthenticationMethod.SelectedItem as ComboBoxItem)?.Content as string ?? "");
            SettingsChanged(sender, e);
        }

        /// <summary>
        /// Applies the final Text once the list closes, so the dependent check boxes match the
        /// label shown.
        /// </summary>
        private void cbAuthenticationMethod_DropDownClosed(object sender, EventArgs e)
        {
            AuthenticationMethodChanged(cbAuthenticationMethod.Text);
            SettingsChanged(sender, e);
        }

        /// <summary>
        /// Enables offline authentication for PINpad, TURing, Other Two Factor and Fingerprint. Any
        /// other label, including "" or "None", forces offline authentication off and the fail
        /// option on.
        /// </summary>
        private void AuthenticationMethodChanged(string method)
        {
            // String.Equals is case-sensitive, so the label must match credentialTypes exactly.
            if (method.Equals("PINpad") || method.Equals("TURing") || method.Equals("Other Two Factor") || method.Equals("Fingerprint")) {
                // Allow Offline Authentication only if the password that they're typing is unique to Swivel.
                cbAllowOfflineAuthentication.IsEnabled = true;
            }
            else {
                if (cbAllowOfflineAuthentication.IsChecked.Value) {
                    cbAllowOfflineAuthentication.IsChecked = false;
                    cbFailAuthentication.IsChecked = true;
                }
                // Unknown offline users depend on offline authentication, so that option is
                // cleared together with it.
                if (cbAllowUnknownUsersOffline.IsChecked.Value) {
                    cbAllowUnknownUsersOffline.IsChecked = false;
                }
                cbAllowOfflineAuthentication.IsEnabled = false;
            }
        }

        /// <summary>
        /// Reads IsChecked rather than the event kind, so the same handler works for both checking
        /// and unchecking.
        /// </summary>
        private void cbAllowOfflineAuthentication_Checked(object sender, RoutedEventArgs e)
        {
            if (cbAllowOfflineAuthentication.IsChecked.Value) {
                cbAllowUnknownUsersOffline.IsEnabled = true;
            } else {
                cbAllowUnknownUsersOffline.IsChecked = false;
                cbAllowUnknownUsersOffline.IsEnabled = false;
            }
            SettingsChanged(sender, e);
        }

        /// <summary>
        /// Unticking SSL clears and disables the self-signed option and disables the protocol
        /// group. The stored protocol mask is kept and still saved.
        /// </summary>
        private void cbSwivelSSL_Checked(object sender, RoutedEventArgs e)
        {
            if (cbSwivelSSL.IsChecked.Value) {
                cbSwivelAcceptSelfSignedCerts.IsEnabled = true;
                gbSecurityProtocol.IsEnabled = true;
            } else {
                cbSwivelAcceptSelfSignedCerts.IsChecked = false;
                cbSwivelAcceptSelfSignedCerts.IsEnabled = false;
                gbSecurityProtocol.IsEnabled = false;
            }
            SettingsChanged(sender, e);
        }

        /// <summary>
        /// Rebuilds the protocol mask from the boxes. On an old OS the TLS 1.1 and 1.2 bits are
        /// dropped even if those boxes are ticked.
        /// </summary>
        private void tLSVersionChanged_Checked(object sender, RoutedEventArgs e)
        {
            // During Load this returns early, so the mask keeps the stored value, including bits
            // that the disabled boxes do not show.
            if (!checkSettingsChanged) return;
            protocol = SecureProtocol.None;
            if (cbSSL3.IsChecked.Value)  protocol |= SecureProtocol.SSL3;
            if (cbTLS10.IsChecked.Value) protocol |= SecureProtocol.TLS1;
            if (!isOldOs) {
                if (cbTLS11.IsChecked.Value) protocol |= SecureProtocol.TLS11;
                if (cbTLS12.IsChecked.Value) protocol |= SecureProtocol.TLS12;
            }
            SettingsChanged(sender, e);
        }

        /// <summary>
        /// Assumes every item is a ComboBoxItem with string content. Choosing Native shows the
        /// enroll button and widens the right margin to make room for it.
        /// </summary>
        private void cbBiometricRead_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string selected = ((sender as ComboBox).SelectedItem as ComboBoxItem).Content as string;
            // Margin is a struct, so it is copied, changed, and assigned back for the change to
            // take effect.
            var margin = cbBiometricRead.Margin;
            
            if ("Native".Equals(selected)) {
                btnNewEnroll.Visibility = Visibility.Visible;
                margin.Right = 118;
            } else {
                btnNewEnroll.Visibility = Visibility.Hidden;
                margin.Right = 0;
            }
            cbBiometricRead.Margin = margin;

            SettingsChanged(sender, e);
        }

        private void cbBiometricRead_DropDownClosed(object sender, EventArgs e) {
            SettingsChanged(sender, e);
        }

        /// <summary>
        /// Writes every control back into a new LoginSettings and persists it once, at the end. The
        /// DirectAccess service is changed before that final Save call.
        /// </summary>
        protected void Save()
        {
            using (var settings = new LoginSettings())
            {
                settings.RennenoIP = txtSwivelIP.Text;
                settings.RennenoPort = txtSwivelPort.Text;
                settings.RennenoContext = txtSwivelContext.Text;
                settings.RennenoSSOPort = txtSwivelSSOPort.Text;
                settings.RennenoSSOContext = txtSwivelSSOContext.Text;
                settings.RennenoSecret = txtSwivelSecret.Password;
                settings.RennenoSSL = cbSwivelSSL.IsChecked.Value;
                settings.SecurityProtocol = (int)protocol;
                settings.RennenoAllowSelfCert = cbSwivelAcceptSelfSignedCerts.IsChecked.Value;
                settings.OneTouchTimeout = txtOneTouchTimeout.Text;

                // This is the reverse of the Load mapping; PINpad on an old OS is stored as
                // "none".
                switch (cbAuthenticationMethod.Text)
                {
                    case "PINpad":
                        settings.SelectedCredential = isOldOs ? "none" : "pinpad";
                        break;
                    case "TURing":
                        settings.SelectedCredential = "turing";
                        break;
                    case "On Demand":
                        settings.SelectedCredential = "smsondemand";
                        break;
                    case "Other Two Factor":
                        settings.SelectedCredential = "requestless";
                        break;
                    case "Push":
                        settings.SelectedCredential = "push";
                        break;
                    case "Fingerprint":
                        settings.SelectedCredential = "fingerprint";
                        break;
                    default:
                        settings.SelectedCredential = "none";
                        break;
                }

                // Native on an old OS is stored as "none", and any unknown label is also stored as
                // "none".
                switch (cbBiometricRead.Text)
                {
                    case "Native":
                        settings.BiometricRead = isOldOs ? "none" : "native";
                        break;
                    case "NitGen":
                        settings.BiometricRead = "nitgen";
                        break;
                    default:
                        settings.BiometricRead = "none";
                        break;
                }

                settings.TestMode = cbTestMode.IsChecked.Value;
                settings.IgnoreDomainPrefix = cbIgnoreDomainPrefix.IsChecked.Value;
                settings.IgnoreDomainSuffix = cbIgnoreDomainSuffix.IsChecked.Value;
                settings.AllowUnknownUsersOnline = cbAllowUnknownUsersOnline.IsChecked.Value;
                settings.AllowUnknownUsersOffline = cbAllowUnknownUsersOffline.IsChecked.Value;
                settings.RequireForLockScreen = cbRequireForUnlockScreen.IsChecked.Value;
                settings.RemoteOnly = cbRemoteOnly.IsChecked.Value;
                settings.PasswordCaching = cbPasswordCaching.IsChecked.Value;
                settings.AllowDefaultAuthentication = cbAllowDefaultAuthentication.IsChecked.Value;
                settings.AllowOfflineAuthentication = cbAllowOfflineAuthentication.IsChecked.Value;
                settings.BiometricIdentification = cbBiometricIdentification.IsChecked.Value;
                settings.CheckNetworkChanged = cbCheckNetworkChanged.IsChecked.Value;
                // The service check runs again here, so the DirectAccess values are written only
                // while the service exists at save time.
                if (IsDirectAccessServiceInstalled)
                {
                    // With no default case, an unrecognised label leaves the stored DirectAccess
                    // credential as it was.
                    switch (cbDirectAccessAuthenticationMethod.Text)
                    {
                        case "Other Two Factor":
                            settings.DirectAccessCredential = "requestless";
                            break;
                        case "On Demand":
                            settings.DirectAccessCredential = "smsondemand";
                            break;
                        case "Push":
                            settings.DirectAccessCredential = "push";
                            break;
                    }
                    // Index 2, and any other index such as -1 with no selection, is saved as
                    // AtInterval.
                    switch (cbAlwaysUseDA.SelectedIndex)
                    {
                        case 0:
                            settings.DirectAccess = LoginSettings.DirectAccessMode.Never;
                            settings.DirectAccessInterval = 0;
                            break;
                        case 1:
                            settings.DirectAccess = LoginSettings.DirectAccessMode.Always;
                            settings.DirectAccessInterval = 0;
                            break;
                        default:
                            settings.DirectAccess = LoginSettings.DirectAccessMode.AtInterval;
                            // The interval is stored in minutes: hours × 60, days × 1440, and
                            // minutes (index 0 or no selection) as entered. For example, "3" with
                            // days gives 4320.
                            int minutes;
                            // Text that does not parse, such as "" or "2.5", is saved as an
                            // interval of 0.
                            if (int.TryParse(txtDADelayTime.Text, out minutes)) switch (cbDADelayUnits.SelectedIndex)
                            {
                                case 1:
                                    minutes *= 60;
                                    break;
                                case 2:
                                    minutes *= 1440;
                                    break;
                            }
                            else minutes = 0;
                            settings.DirectAccessInterval = minutes;
                            break;
                    }
                    settings.DirectAccessNetworkLocationServer = txtNLS.Text;
                    settings.DirectAccessDomainName = txtDADomainName.Text;
                    settings.DirectAccessInternetUrl = txtInternetUrl.Text;

                    // Update the DA service if it exists...
                    var daServer = DirectAccessService;
                    // Never stops a running service; Always and AtInterval set it to start
                    // automatically and start it if not running.
                    if (settings.DirectAccess == LoginSettings.DirectAccessMode.Never)
                    {
                        // Never only stops the service if it is running. Its start mode is not
                        // changed here.
                        if (daServer.Status == ServiceControllerStatus.Running)
                        {
                            daServer.Stop();
                        }
                    }
                    else
                    {
                        // Always and AtInterval both set the service to start automatically, and
                        // start it if it is not already running.
                        ServiceHelper.ChangeStartMode(daServer, ServiceStartMode.Automatic);
                        if (daServer.Status != ServiceControllerStatus.Running)
                        {
                            daServer.Start();
                        }
                    }
                }
                // Settings are persisted only after the service changes above have succeeded; an
                // exception before this line skips the save.
                settings.Save();
            }
            // Clears the dirty flag so that closing afterwards does not prompt again.
            settingsChanged = false;
        }

        private void ScaleTURingImage_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var scaleTuring = new ScaleTuringImage { Owner = this };
            scaleTuring.ShowDialog();
        }

        /// <summary>
        /// Prompts only while there are unsaved edits. Cancel keeps the window open, Yes saves and
        /// closes, and No closes without saving.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!settingsChanged) return;
            var res = MessageBox.Show("There are unsaved changes, would you like to Save them?", "Warning unsaved settings", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
            if (res == MessageBoxResult.Cancel) {
                e.Cancel = true;
            }
            else if (res == MessageBoxResult.Yes) {
                Save();
            }
        }

        /// <summary>
        /// Loads a chosen XML file into a settings object, refills the form from it, and marks the
        /// form changed. Any error is shown in a message box, and the form stays as it was before
        /// the failing step.
        /// </summary>
        private void ImportSettings_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog {Filter = "XML files|*.xml|All files|*.*"};
            var result = dlg.ShowDialog();
            if (result == true)
            {
                try
                {
                    using (var settings = new LoginSettings())
                    {
                        // The import writes the values to the settings key as it reads them; the form
                        // is then marked changed, so OK, Apply or closing with Yes also applies them
                        // to the DirectAccess service.
                        settings.LoadFromFile(dlg.FileName);
                        Load(settings);
                        SettingsChanged(sender, e);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An error occurred trying to load the settings: " + ex.Message, "Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Saves the current form first, then writes the stored settings from a fresh LoginSettings
        /// to the chosen file, so unsaved edits are included in the export.
        /// </summary>
        private void ExportSettings_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { FileName = "scps.xml", Filter = "XML files|*.xml|All files|*.*" };
            var result = dlg.ShowDialog(this);
            if (result == true) {
                try {
                    // Save also applies the DirectAccess service changes, so exporting can start
                    // or stop that service.
                    Save();
                    using (var settings = new LoginSettings()) {
                        settings.SaveToFile(dlg.FileName);
                    }
                } catch (Exception ex) {
                    MessageBox.Show("An error occurred trying to load the settings: " + ex.Message, "Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void About_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var about = new About { Owner = this };
            about.ShowDialog();
        }

        /// <summary>
        /// When CheckSuperUser returns true, the SuperUserCredential dialog is shown; otherwise the
        /// TrustedUsersEditor opens directly.
        /// </summary>
        private void TrustedUsers_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var superCredentials = new SuperUserCredential {Owner = this};
            if (superCredentials.CheckSuperUser()) {
                superCredentials.ShowDialog();
            } else {
                new TrustedUsersEditor { Owner = this }.ShowDialog();
            }
        }

        private void Logging_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var loggingEditor = new Logging { Owner = this };
            loggingEditor.ShowDialog();
        }

        /// <summary>
        /// The visibility set here is recomputed at once by SetDirectAccessDelay from the selected
        /// mode index.
        /// </summary>
        private void EnableDirectAccess(object sender, RoutedEventArgs e)
        {
            cbDirectAccessAuthenticationMethod.Visibility = Visibility.Visible;
            SetDirectAccessDelay(sender, e);
        }

        private void DisableDirectAccess(object sender, RoutedEventArgs e)
        {
            cbDirectAccessAuthenticationMethod.Visibility = Visibility.Hidden;
            SetDirectAccessDelay(sender, e);
        }

        /// <summary>
        /// Ignores selection changes until Window_Loaded has finished, so events raised while the
        /// window is being built do not change visibility or mark the form changed.
        /// </summary>
        private void DirectAccessRequirements(object sender, SelectionChangedEventArgs e)
        {
            if (!configurationComplete) return;
            SetDirectAccessDelay(sender, e);
        }

        /// <summary>
        /// Shared by the DirectAccess mode handlers. It derives the visibility of the dependent
        /// controls from cbAlwaysUseDA.SelectedIndex and then marks the form changed.
        /// </summary>
        private void SetDirectAccessDelay(object sender, EventArgs e)
        {
            // Index 0 (Never) hides the credential combo. Any other index shows it, including -1
            // when nothing is selected.
            cbDirectAccessAuthenticationMethod.Visibility = (cbAlwaysUseDA.SelectedIndex == 0 ? Visibility.Hidden : Visibility.Visible);
            // The delay fields are shown only for index 2 (AtInterval) or above.
            var daDelayVisibility = (cbAlwaysUseDA.SelectedIndex > 1 ? Visibility.Visible : Visibility.Hidden);
            txtDADelayTime.Visibility = daDelayVisibility;
            cbDADelayUnits.Visibility = daDelayVisibility;
            SettingsChanged(sender, e);
        }

        /// <summary>
        /// Edits the default domain in a separate dialog and updates the menu header to match. The
        /// underscore in the header marks the menu's access key.
        /// </summary>
        private void Domain_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            using (var settings = new LoginSettings())
            {
                var editor = new StringEditor { Title = "Default Domain", Value = settings.DefaultDomain };
                editor.ShowDialog();

                // If the dialog was closed without an update, nothing is changed.
                if (!editor.Updated) return;
                settings.DefaultDomain = editor.Value;
                if (String.IsNullOrEmpty(settings.DefaultDomain))
                {
                    // An empty value leaves the header without a domain in parentheses.
                    DefaultDomainMenuItem.Header = "_Domain";
                }
                else
                {
                    DefaultDomainMenuItem.Header = "_Domain (" + settings.DefaultDomain + ")";
                }
            }
        }

        /// <summary>
        /// Opens the enrollment dialog that is reachable through btnNewEnroll, which is shown only
        /// while the Native reader is selected.
        /// </summary>
        private void Button_EnrollClick(object sender, RoutedEventArgs e)
        {
            var enroll = new PasswordBioEnroll { Owner = this };
            enroll.ShowDialog();
        }
    }
}
