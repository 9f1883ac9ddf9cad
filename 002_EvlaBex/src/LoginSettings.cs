/*
 * Exposes the credential provider's configuration as typed properties over one HKEY_LOCAL_MACHINE
 * registry key, using RegistryFolder's string, bool and int accessors. Each getter supplies its
 * own default when a value is absent. SaveToFile reads every property and writes it as one child
 * element under a namespaced XML root. LoadFromFile reads those elements back through the same
 * setters, so an import rewrites every value in the key. DeleteSettings removes the key tree, and
 * also its parent when that is left empty. Logger reads LoggingLevel and LoggingLocation from an
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Text;

using Microsoft.Win32;

namespace EvlaBex
{
    /// <summary>
    /// Provides easy access to all of the p1n54f3 Login registry settings
    /// </summary>
    public class LoginSettings : RegistryFolder
    {
        /// <summary>
        /// The registry key that stores all Configuration information
        /// </summary>
        public const string SOFTWARE_KEY = "SOFTWARE";
        public const string RENNENO_KEY = @"Renneno Secure";
        public const string CRED_PROV_KEY = @"AuthControl Credential Provider";
        /// <summary>
        /// Joins SOFTWARE_KEY, RENNENO_KEY and CRED_PROV_KEY with backslashes into the path under
        /// HKEY_LOCAL_MACHINE that the constructor opens and DeleteSettings removes.
        /// </summary>
        public const string WINLOGON_KEY = SOFTWARE_KEY + @"\" + RENNENO_KEY + @"\" + CRED_PROV_KEY;

        /// <summary>
        /// Registry value names inside WINLOGON_KEY, shared by the getters and setters below. If
        /// one is renamed, values already stored under the old name are no longer seen and the
        /// getter returns its default.
        /// </summary>
        public const string SWIVELIP = "RennenoIP";
        public const string SWIVELPORT = "RennenoPort";
        public const string SWIVELCONTEXT = "RennenoContext";
        public const string SWIVELSECRET = "RennenoSecret";
        public const string SWIVELSSL = "RennenoSSL";
        public const string RENNENO_SSO_PORT = "RennenoSSOPort";
        public const string RENNENO_SSO_CONTEXT = "RennenoSSOContext";
        public const string RENNENO_ALLOW_SELF_CERT = "RennenoAllowSelfCert";
        public const string ALLOW_DEFAULT_AUTHENTICATION = "AllowDefaultAuthentication";
        public const string ALLOW_OFFLINE_AUTHENTICATION = "AllowOfflineAuthentication";
        public const string TEST_MODE = "TestMode";
        public const string IGNORE_DOMAIN_PREFIX = "IgnoreDomainPrefix";
        public const string IGNORE_DOMAIN_SUFFIX = "IgnoreDomainSuffix";
        public const string ALLOW_UNKNOWN_USERS_ONLINE = "AllowUnknownUsersOnline";
        public const string ALLOW_UNKNOWN_USERS_OFFLINE = "AllowUnknownUsersOffline";
        public const string SELECTED_CREDENTIAL = "SelectedCredential";
        public const string BIOMETRIC_READ = "BiometricRead";

        /// <summary>
        /// Private registry value names. The XML element names further down are separate constants,
        /// so the registry and file formats can be changed independently.
        /// </summary>
        const string REQUIRE_FOR_LOCK_SCREEN = "RequireForLockScreen";
        const string CODE_PAGE = "CodePage";
        const string TURING_WIDTH_SCALE = "TuringWidthScalePercent";
        const string TURING_HEIGHT_SCALE = "TURingHeightScalePercent";
        const string REMOTE_ONLY = "RemoteOnly";
        const string PASSWORD_CACHING = "PasswordCaching";
        const string DIRECT_ACCESS_MODE = "DirectAccessMode";
        const string ONETOUCHTIMEOUT = "OneTouchTimeout";
        const string TRUSTED_USERS = "TrustedUsers";
        const string LOGGING_LEVEL = "LoggingLevel";
        const string LOGGING_LOCATION = "LoggingLocation";
        const string SECURITY_PROTOCOL = "SecurityProtocol";
        const string DIRECT_ACCESS_INTERVAL = "DirectAccessInterval";
        const string DEFAULT_DOMAIN = "DefaultDomain";
        const string DA_NLS_NAME = "DirectAccessNetworkLocationServer"; 
        const string DA_DOMAIN_NAME = "DirectAccessDomainName";
        const string DA_INTERNET_URL = "DirectAccessInternetUrl";
        const string DA_FLAG = "DAFlag";
        const string BIOMETRIC_IDENTIFICATION = "BiometricIdentification";
        const string SUPERUSER_PASSWORD = "SuperUserPassword";

        public const string CHECK_NETWORK_CHANGED = "CheckNetworkChanged";

        /// <summary>
        /// Opens HKLM\SOFTWARE for writing and deletes the whole CRED_PROV_KEY tree under
        /// RENNENO_KEY. A missing key at any level is not an error: the null checks and the false
        /// throwOnMissing arguments let repeated calls return quietly.
        /// </summary>
        public static void DeleteSettings()
        {
            using (var software = Registry.LocalMachine.OpenSubKey(SOFTWARE_KEY, true))
            {
                if (software != null)
                {
                    bool deleteOuter = false;
                    using (var renneno = software.OpenSubKey(RENNENO_KEY, true))
                    {
                        if (renneno != null)
                        {
                            renneno.DeleteSubKeyTree(CRED_PROV_KEY, false);
                            renneno.Flush();
                            // RENNENO_KEY itself is removed only when nothing else is left in it,
                            // so any other subkeys or values under it survive.
                            deleteOuter = (renneno.ValueCount == 0 && renneno.SubKeyCount == 0);
                        }
                    }
                    if (deleteOuter)
                    {
                        software.DeleteSubKey(RENNENO_KEY, false);
                    }
                }
            }
        }

        /// <summary>
        /// Element names of the import/export file. Changing one means elements in files already
        /// written are not found and fall back to the import defaults.
        /// </summary>
        private const string XML_CONFIG_ROOT = "PINsafeLoginConfig";
        /// <summary>
        /// The root is written in this namespace, but LoadFromFile looks children up in whatever
        /// namespace the loaded root carries.
        /// </summary>
        private const string XML_CONFIG_NAMESPACE = "http://schema.vendor.example/login";
        private const string XML_CONFIG_SWIVELIP = "RennenoIP";
        private const string XML_CONFIG_SWIVELPORT = "RennenoPort";
        private const string XML_CONFIG_SWIVELCONTEXT = "RennenoContext";
        private const string XML_CONFIG_RENNENO_SSO_PORT = "RennenoSSOPort";
        private const string XML_CONFIG_RENNENO_SSO_CONTEXT = "RennenoSSOContext";
        private const string XML_CONFIG_SWIVELSECRET = "RennenoSecret";
        private const string XML_CONFIG_SWIVELSSL = "RennenoSSL";
        private const string XML_CONFIG_SWIVELALLOWSELFCERT = "RennenoAllowSelfCert";
        private const string XML_CONFIG_TESTMODE = "TestMode";
        private const string XML_CONFIG_ALLOW_DEFAULT_AUTHENTICATION = "AllowDefaultAuthentication";
        private const string XML_CONFIG_ALLOW_OFFLINE_AUTHENTICATION = "AllowOfflineAuthentication";
        private const string XML_CONFIG_IGNORE_DOMAIN_PREFIX = "IgnoreDomainPrefix";
        private const string XML_CONFIG_IGNORE_DOMAIN_SUFFIX = "IgnoreDomainSuffix";
        private const string XML_CONFIG_ALLOW_UNKNOWN_USERS_ONLINE = "AllowUnknownUsersOnline";
        private const string XML_CONFIG_ALLOW_UNKNOWN_USERS_OFFLINE = "AllowUnknownUsersOffline";
        private const string XML_CONFIG_REQUIRE_FOR_LOCK_SCREEN = "RequireForLockScreen";
        private const string XML_CONFIG_CODE_PAGE = "CodePage";
        private const string XML_CONFIG_TURING_WIDTH_SCALE = "TURingWidthScalePercent";
        private const string XML_CONFIG_TURING_HEIGHT_SCALE = "TURingHeightScalePercent";
        private const string XML_CONFIG_REMOTE_ONLY = "RemoteOnly";
        private const string XML_CONFIG_PASSWORD_CACHING = "PasswordCaching";
        private const string XML_CONFIG_DIRECT_ACCESS_MODE = "DirectAccessMode";
        private const string XML_CONFIG_DIRECT_ACCESS_INTERVAL = "DirectAccessInterval";
        private const string XML_CONFIG_ONE_TOUCH_TIMEOUT = "OneTouchTimeout";
        private const string XML_CONFIG_TRUSTED_USERS = "TrustedUsers";
        private const string XML_CONFIG_LOGGING_LEVEL = "LoggingLevel";
        private const string XML_CONFIG_LOGGING_LOCATION = "LoggingLocation";
        private const string XML_CONFIG_SECURITY_PROTOCOL = "SecurityProtocol";
        private const string XML_CONFIG_DEFAULT_DOMAIN = "DefaultDomain";
        private const string XML_CONFIG_DA_NLS_NAME = "DirectAccessNetworkLocationServer";
        private const string XML_CONFIG_DA_DOMAIN_NAME = "DirectAccessDomainName";
        private const string XML_CONFIG_DA_INTERNET_URL = "DirectAccessInternetUrl";
        private const string XML_CONFIG_SELECTED_CREDENTIAL = "SelectedCredential";
        /// <summary>
        /// Public registry value name for DirectAccessCredential. The XML side uses its own
        /// constant with the same text.
        /// </summary>
        public const string DIRECT_ACCESS_CREDENTIAL = "DirectAccessCredential";
        private const string XML_CONFIG_DIRECT_ACCESS_CREDENTIAL = "DirectAccessCredential";
        private const string XML_CONFIG_BIOMETRIC_IDENTIFICATION = "BiometricIdentification";
        private const string XML_CONFIG_BIOMETRIC_READ = "BiometricRead";
        private const string XML_CONFIG_SUPERUSER_PASSWORD = "SuperUserPassword";
        private const string XML_CONFIG_CHECK_NETWORK_CHANGED = "CheckNetworkChanged";

        /// <summary>
        /// Opens WINLOGON_KEY under HKEY_LOCAL_MACHINE writable, creating it if it is missing. If
        /// opening and creating both fail, RegistryFolder keeps no key: every getter then returns
        /// its default and every setter does nothing.
        /// </summary>
        public LoginSettings() : base(WINLOGON_KEY, true, true)
        {
        }

        #region Login Settings
        /// <summary>
        /// String properties are stored as REG_SZ. The getter returns its second argument when the
        /// value is absent, so a fresh key reads RennenoPort as "8080". A DWORD stored under one of
        /// these names reads as its number text.
        /// </summary>
        public string RennenoIP
        {
            get { return GetString(SWIVELIP, ""); }
            set { SetString(SWIVELIP, value); }
        }

        public string RennenoPort
        {
            get { return GetString(SWIVELPORT, "8080"); }
            set { SetString(SWIVELPORT, value); }
        }

        public string RennenoContext
        {
            get { return GetString(SWIVELCONTEXT, "pinsafe"); }
            set { SetString(SWIVELCONTEXT, value); }
        }

        public string RennenoSSOPort
        {
            get { return GetString(RENNENO_SSO_PORT, ""); }
            set { SetString(RENNENO_SSO_PORT, value); }
        }

        public string RennenoSSOContext
        {
            get { return GetString(RENNENO_SSO_CONTEXT, ""); }
            set { SetString(RENNENO_SSO_CONTEXT, value); }
        }

        public string RennenoSecret
        {
            get { return GetString(SWIVELSECRET, ""); }
            set { SetString(SWIVELSECRET, value); }
        }

        /// <summary>
        /// Booleans are stored as the strings "1" and "0". GetBool treats only exact "1" text as
        /// true, so a stored "true" reads as false, while a DWORD 1 reads as true.
        /// </summary>
        public bool RennenoSSL
        {
            get { return GetBool(SWIVELSSL, false); }
            set { SetBool(SWIVELSSL, value); }
        }

        public bool AllowDefaultAuthentication
        {
            get { return GetBool(ALLOW_DEFAULT_AUTHENTICATION, false); }
            set { SetBool(ALLOW_DEFAULT_AUTHENTICATION, value); }
        }

        public bool AllowOfflineAuthentication
        {
            get { return GetBool(ALLOW_OFFLINE_AUTHENTICATION, false); }
            set { SetBool(ALLOW_OFFLINE_AUTHENTICATION, value); }
        }

        /// <summary>
        /// Defaults to true when absent, unlike most flags here; IgnoreDomainPrefix and
        /// IgnoreDomainSuffix below do the same.
        /// </summary>
        public bool RennenoAllowSelfCert
        {
            get { return GetBool(RENNENO_ALLOW_SELF_CERT, true); }
            set { SetBool(RENNENO_ALLOW_SELF_CERT, value); }
        }

        public bool TestMode
        {
            get { return GetBool(TEST_MODE, false); }
            set { SetBool(TEST_MODE, value); }
        }

        public bool IgnoreDomainPrefix
        {
            get { return GetBool(IGNORE_DOMAIN_PREFIX, true); }
            set { SetBool(IGNORE_DOMAIN_PREFIX, value); }
        }
        public bool IgnoreDomainSuffix
        {
            get { return GetBool(IGNORE_DOMAIN_SUFFIX, true); }
            set { SetBool(IGNORE_DOMAIN_SUFFIX, value); }
        }

        public bool AllowUnknownUsersOnline
        {
            get { return GetBool(ALLOW_UNKNOWN_USERS_ONLINE, false); }
            set { SetBool(ALLOW_UNKNOWN_USERS_ONLINE, value); }
        }

        public bool AllowUnknownUsersOffline
        {
            get { return GetBool(LoginSettings.ALLOW_UNKNOWN_USERS_OFFLINE, false); }
            set { SetBool(LoginSettings.ALLOW_UNKNOWN_USERS_OFFLINE, value); }
        }

        public bool RequireForLockScreen
        {
            get
            {
                return GetBool(REQUIRE_FOR_LOCK_SCREEN, false);
            }
            set
            {
                SetBool(REQUIRE_FOR_LOCK_SCREEN, value);
            }
        }

        /// <summary>
        /// Written as a DWORD by SetInt. GetInt also accepts numeric string text, and returns 0 for
        /// a missing value or one it cannot parse.
        /// </summary>
        public int CodePage
        {
            get
            {
                return GetInt(CODE_PAGE, 0);
            }
            set
            {
                SetInt(CODE_PAGE, value);
            }
        }

        public int SecurityProtocol
        {
            get
            {
                return GetInt(SECURITY_PROTOCOL, 0);
            }
            set
            {
                SetInt(SECURITY_PROTOCOL, value);
            }
        }
        
        /// <summary>
        /// The scale percentages are kept as strings with a "100" default. Nothing here checks that
        /// they are numeric.
        /// </summary>
        public string TURingWidthScalePercent
        {
            get { return GetString(TURING_WIDTH_SCALE, "100"); }
            set { SetString(TURING_WIDTH_SCALE, value); }
        }

        public string TURingHeightScalePercent
        {
            get { return GetString(TURING_HEIGHT_SCALE, "100"); }
            set { SetString(TURING_HEIGHT_SCALE, value); }
        }

        /// <summary>
        /// String used to determine type of credential for authentication
        /// </summary>
        public string SelectedCredential
        {
            // Empty on a fresh key, but LoadFromFile writes "none" when the element is missing.
            get { return GetString(SELECTED_CREDENTIAL, ""); }
            set { SetString(SELECTED_CREDENTIAL, value); }
        }

        /// <summary>
        /// Control whether we provide local credential on On-Net authentication.
        /// </summary>
        public bool RemoteOnly
        {
            get { return GetBool(REMOTE_ONLY, false); }
            set { SetBool(REMOTE_ONLY, value); }
        }

        public bool PasswordCaching
        {
            get { return GetBool(PASSWORD_CACHING, false); }
            set { SetBool(PASSWORD_CACHING, value); }
        }
        
        /// <summary>
        /// Should we check with Network IP to detect change in network?
        /// </summary>
        public bool CheckNetworkChanged
        {
            // Defaults to true when absent.
            get { return GetBool(CHECK_NETWORK_CHANGED, true); }
            set { SetBool(CHECK_NETWORK_CHANGED, value); }
        }

        /// <summary>
        /// Persisted by name rather than number: the setter stores value.ToString(), so AtInterval
        /// is written as the text "AtInterval".
        /// </summary>
        public enum DirectAccessMode
        {
            Never,
            Always,
            AtInterval
        }

        public DirectAccessMode DirectAccess
        {
            get
            {
                DirectAccessMode mode;
                // Enum.TryParse, reached through the enum type, ignores case, so "always" reads as
                // Always. It also accepts numeric text, so "2" reads as AtInterval. Any other text
                // falls back to Never.
                if(!DirectAccessMode.TryParse(GetString(DIRECT_ACCESS_MODE, "Never"), true, out mode))
                {
                    return DirectAccessMode.Never;
                }
                return mode;
            }
            set
            {
                SetString(DIRECT_ACCESS_MODE, value.ToString());
            }
        }
        /// <summary>
        /// DWORD with a default of 0. Nothing here relates it to DirectAccess; only the caller
        /// reads the two together.
        /// </summary>
        public int DirectAccessInterval
        {
            get
            {
                return GetInt(DIRECT_ACCESS_INTERVAL, 0);
            }
            set
            {
                SetInt(DIRECT_ACCESS_INTERVAL, value);
            }
        }

        /// <summary>
        /// Empty on a fresh key. An import of a file without the element stores "requestless"
        /// instead.
        /// </summary>
        public string DirectAccessCredential
        {
            get
            {
                return GetString(DIRECT_ACCESS_CREDENTIAL, "");
            }
            set
            {
                SetString(DIRECT_ACCESS_CREDENTIAL, value);
            }
        }

        public string DirectAccessNetworkLocationServer
        {
            get
            {
                return GetString(DA_NLS_NAME, "");
            }
            set
            {
                SetString(DA_NLS_NAME, value);
            }
        }
        public string DirectAccessDomainName
        {
            get
            {
                return GetString(DA_DOMAIN_NAME, "");
            }
            set
            {
                SetString(DA_DOMAIN_NAME, value);
            }
        }
        public string DirectAccessInternetUrl
        {
            get
            {
                return GetString(DA_INTERNET_URL, "");
            }
            set
            {
                SetString(DA_INTERNET_URL, value);
            }
        }

        public bool DirectAccessFlag
        {
            get
            {
                return GetBool(DA_FLAG, false);
            }
            set
            {
                SetBool(DA_FLAG, value);
            }
        }
        //used by any credential that will request the OneTouch at logon screen.  If time is up user
        //will be prommpting for a new code
        public string OneTouchTimeout
        {
            // Kept as text with a "60" default. It is not parsed here, so any conversion to a
            // number happens in the caller.
            get { return GetString(ONETOUCHTIMEOUT, "60"); }
            set { SetString(ONETOUCHTIMEOUT, value); }
        }

        /// <summary>
        /// Stored as one string joined with the three-character separator "+?,". The list [a, b] is
        /// stored as "a+?,b" and read back as [a, b]. A name that contains "+?," comes back as two
        /// entries. An absent or empty value reads as an empty list rather than [""].
        /// </summary>
        public List<string> TrustedUsers
        {
            get
            {
                string value = GetString(TRUSTED_USERS, "");
                if(string.IsNullOrEmpty(value))
                {
                    return new List<string>();
                }
                // StringSplitOptions.None keeps empty pieces, so "a+?,+?,b" yields three entries
                // with an empty middle one.
                return new List<string>(value.Split(new string[] { "+?," }, StringSplitOptions.None));
            }
            set
            {
                // An empty list is stored as "". A null list makes string.Join throw
                // ArgumentNullException.
                SetString(TRUSTED_USERS, string.Join("+?,", value));
            }
        }

        /// <summary>
        /// Logger passes this to int.Parse, so it must be integer text; "0" turns logging off.
        /// </summary>
        public string LoggingLevel
        {
            get { return GetString(LOGGING_LEVEL, "0"); }
            set { SetString(LOGGING_LEVEL, value); }
        }

        /// <summary>
        /// Appends "AuthControlCredentialProvider" to the CommonDocuments folder, adding a
        /// backslash only when the folder path lacks a trailing one. The path is recomputed on
        /// every call.
        /// </summary>
        private static string GetDefaultLoggingLocation()
        {
            var commonDocuments = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            var sb = new StringBuilder(commonDocuments);
            if (!commonDocuments.EndsWith(@"\"))
            {
                sb.Append(@"\");
            }
            sb.Append("AuthControlCredentialProvider");
            return sb.ToString();
        }

        public string LoggingLocation
        {
            // The default folder is computed on every read, because it is an argument, even when a
            // value exists. An explicitly stored empty string comes back as "", which Logger
            // treats as logging off.
            get { return GetString(LOGGING_LOCATION, GetDefaultLoggingLocation()); }
            set { SetString(LOGGING_LOCATION, value); }
        }
        
        /// <summary>
        /// Uses the same separator as TrustedUsers, so the exported element holds exactly the
        /// registry text.
        /// </summary>
        private string GetTrustedUsersAsString()
        {
            return string.Join("+?,", TrustedUsers);
        }
        /// <summary>
        /// An empty input splits into [""]. The setter joins that back to "", and the getter then
        /// reads "" as an empty list, so importing a missing or empty element clears the trusted
        /// users.
        /// </summary>
        private void SetTrustedUsersWithString(string value)
        {
            TrustedUsers = new List<string>(value.Split(new string[] { "+?," }, StringSplitOptions.None));
        }

        public string DefaultDomain
        {
            get { return GetString(DEFAULT_DOMAIN, ""); }
            set { SetString(DEFAULT_DOMAIN, value); }
        }

        /// <summary>
        /// Defaults to false in the registry, but LoadFromFile writes true when the element is
        /// missing.
        /// </summary>
        public bool BiometricIdentification
        {
            get
            {
                return GetBool(BIOMETRIC_IDENTIFICATION, false); // disabled by default
            }
            set
            {
                SetBool(BIOMETRIC_IDENTIFICATION, value);
            }
        }

        public string BiometricRead 
        {
            get { return GetString(BIOMETRIC_READ, ""); }
            set { SetString(BIOMETRIC_READ, value); }
        }

        public string SuperUserPassword
        {
            get
            {
                return GetString(SUPERUSER_PASSWORD, "");
            }
            set
            {
                SetString(SUPERUSER_PASSWORD, value);
            }
        }

        #endregion

        #region Import and Export
        /// <summary>
        /// Overwrites the file, since the StreamWriter does not append, with an indented document
        /// holding one child element per property, each set to its getter's current result.
        /// Booleans are written by bool.ToString as "True" or "False", which GetElementBool parses
        /// back.
        /// </summary>
        public void SaveToFile(string filename)
        {
            using (StreamWriter sw = new StreamWriter(filename))
            {
                // CloseOutput = false leaves closing the stream to the using block.
                var writer = XmlWriter.Create(sw, new XmlWriterSettings() { Indent = true, CloseOutput = false });
                writer.WriteStartDocument();
                // Children are written without a namespace argument, so they take the root's
                // default namespace. LoadFromFile looks them up with the root's NamespaceURI,
                // which keeps the round trip matched.
                writer.WriteStartElement(XML_CONFIG_ROOT, XML_CONFIG_NAMESPACE);
                writer.WriteElementString(XML_CONFIG_SWIVELIP, RennenoIP);
                writer.WriteElementString(XML_CONFIG_SWIVELPORT, RennenoPort);
                writer.WriteElementString(XML_CONFIG_SWIVELCONTEXT, RennenoContext);
                writer.WriteElementString(XML_CONFIG_RENNENO_SSO_PORT, RennenoSSOPort);
                writer.WriteElementString(XML_CONFIG_RENNENO_SSO_CONTEXT, RennenoSSOContext);
                writer.WriteElementString(XML_CONFIG_SWIVELSECRET, RennenoSecret);
                writer.WriteElementString(XML_CONFIG_SWIVELSSL, RennenoSSL.ToString());
                writer.WriteElementString(XML_CONFIG_SWIVELALLOWSELFCERT, RennenoAllowSelfCert.ToString());
                writer.WriteElementString(XML_CONFIG_TESTMODE, TestMode.ToString());
                writer.WriteElementString(XML_CONFIG_ALLOW_DEFAULT_AUTHENTICATION, AllowDefaultAuthentication.ToString());
                writer.WriteElementString(XML_CONFIG_ALLOW_OFFLINE_AUTHENTICATION, AllowOfflineAuthentication.ToString());
                writer.WriteElementString(XML_CONFIG_IGNORE_DOMAIN_PREFIX, IgnoreDomainPrefix.ToString());
                writer.WriteElementString(XML_CONFIG_IGNORE_DOMAIN_SUFFIX, IgnoreDomainSuffix.ToString());
                writer.WriteElementString(XML_CONFIG_ALLOW_UNKNOWN_USERS_ONLINE, AllowUnknownUsersOnline.ToString());
                writer.WriteElementString(XML_CONFIG_ALLOW_UNKNOWN_USERS_OFFLINE, AllowUnknownUsersOffline.ToString());
                writer.WriteElementString(XML_CONFIG_REQUIRE_FOR_LOCK_SCREEN, RequireForLockScreen.ToString());
                // Invariant formatting gives plain digits that GetElementInt reads back.
                writer.WriteElementString(XML_CONFIG_CODE_PAGE, CodePage.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString(XML_CONFIG_SECURITY_PROTOCOL, SecurityProtocol.ToString(CultureInfo.InvariantCulture));
                // On a string, ToString with a format provider returns the same string, so the
                // percentages are written exactly as stored.
                writer.WriteElementString(XML_CONFIG_TURING_WIDTH_SCALE, TURingWidthScalePercent.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString(XML_CONFIG_TURING_HEIGHT_SCALE, TURingHeightScalePercent.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString(XML_CONFIG_SELECTED_CREDENTIAL, SelectedCredential);
                writer.WriteElementString(XML_CONFIG_REMOTE_ONLY, RemoteOnly.ToString());
                writer.WriteElementString(XML_CONFIG_PASSWORD_CACHING, PasswordCaching.ToString());
                // Written as the enum name, which the import parses back case-insensitively.
                writer.WriteElementString(XML_CONFIG_DIRECT_ACCESS_MODE, DirectAccess.ToString());
                writer.WriteElementString(XML_CONFIG_DIRECT_ACCESS_INTERVAL, DirectAccessInterval.ToString());
                writer.WriteElementString(XML_CONFIG_DIRECT_ACCESS_CREDENTIAL, DirectAccessCredential);
                writer.WriteElementString(XML_CONFIG_DA_NLS_NAME, DirectAccessNetworkLocationServer);
                writer.WriteElementString(XML_CONFIG_DA_DOMAIN_NAME, DirectAccessDomainName);
                writer.WriteElementString(XML_CONFIG_DA_INTERNET_URL, DirectAccessInternetUrl);
                writer.WriteElementString(XML_CONFIG_ONE_TOUCH_TIMEOUT, OneTouchTimeout);
                writer.WriteElementString(XML_CONFIG_TRUSTED_USERS, GetTrustedUsersAsString());
                writer.WriteElementString(XML_CONFIG_DEFAULT_DOMAIN, DefaultDomain);
                writer.WriteElementString(XML_CONFIG_LOGGING_LEVEL, LoggingLevel);
                // Written as the resolved value, so a key without a stored location exports the
                // computed default folder.
                writer.WriteElementString(XML_CONFIG_LOGGING_LOCATION, LoggingLocation);
                writer.WriteElementString(XML_CONFIG_BIOMETRIC_IDENTIFICATION, BiometricIdentification.ToString());
                writer.WriteElementString(XML_CONFIG_BIOMETRIC_READ, BiometricRead);
                writer.WriteElementString(XML_CONFIG_SUPERUSER_PASSWORD, SuperUserPassword);
                writer.WriteElementString(XML_CONFIG_CHECK_NETWORK_CHANGED, CheckNetworkChanged.ToString());
                

                writer.WriteEndElement();

                // Pushes the XmlWriter's buffered output into sw before the using block closes the
                // stream. Without this, the file could be left incomplete.
                writer.Flush();
            }
        }

        /// <summary>
        /// Reads the whole file and parses it with XmlResolver set to null, so external resources
        /// referenced by the document are not resolved. Malformed XML throws XmlException from
        /// LoadXml before any setter runs. After that, every property is assigned, so every
        /// registry value is rewritten. A missing or unparsable element stores the import default
        /// given here, which for RennenoSSL, SelectedCredential, DirectAccessCredential,
        /// BiometricIdentification and BiometricRead differs from the getter's default.
        /// </summary>
        public void LoadFromFile(string filename)
        {
            using (StreamReader sr = new StreamReader(filename))
            {
                var xmlString = sr.ReadToEnd();

                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xmlString);

                var settingsElem = doc.DocumentElement;
                if (settingsElem == null)
                {
                    throw new XmlException("Empty Document");
                }
                // Elements are matched in the root's own namespace. A file whose root uses another
                // namespace still loads if its children share it, while children in a different
                // namespace read as missing.
                var ns = settingsElem.NamespaceURI;
                RennenoIP = GetElementValue(settingsElem, ns, XML_CONFIG_SWIVELIP, "");
                RennenoPort = GetElementValue(settingsElem, ns, XML_CONFIG_SWIVELPORT, "8080");
                RennenoContext = GetElementValue(settingsElem, ns, XML_CONFIG_SWIVELCONTEXT, "pinsafe");
                RennenoSSOPort = GetElementValue(settingsElem, ns, XML_CONFIG_RENNENO_SSO_PORT, "");
                RennenoSSOContext = GetElementValue(settingsElem, ns, XML_CONFIG_RENNENO_SSO_CONTEXT, "");
                RennenoSecret = GetElementValue(settingsElem, ns, XML_CONFIG_SWIVELSECRET, "");
                RennenoSSL = GetElementBool(settingsElem, ns, XML_CONFIG_SWIVELSSL, true);
                RennenoAllowSelfCert = GetElementBool(settingsElem,ns, XML_CONFIG_SWIVELALLOWSELFCERT, true);
                TestMode = GetElementBool(settingsElem, ns, XML_CONFIG_TESTMODE, false);
                AllowDefaultAuthentication = GetElementBool(settingsElem, ns, XML_CONFIG_ALLOW_DEFAULT_AUTHENTICATION, false);
                AllowOfflineAuthentication = GetElementBool(settingsElem, ns, XML_CONFIG_ALLOW_OFFLINE_AUTHENTICATION, false);
                IgnoreDomainPrefix = GetElementBool(settingsElem, ns, XML_CONFIG_IGNORE_DOMAIN_PREFIX, true);
                IgnoreDomainSuffix = GetElementBool(settingsElem, ns, XML_CONFIG_IGNORE_DOMAIN_SUFFIX, true);
                AllowUnknownUsersOnline = GetElementBool(settingsElem, ns, XML_CONFIG_ALLOW_UNKNOWN_USERS_ONLINE, false);
                AllowUnknownUsersOffline = GetElementBool(settingsElem, ns, XML_CONFIG_ALLOW_UNKNOWN_USERS_OFFLINE, false);
                RequireForLockScreen = GetElementBool(settingsElem, ns, XML_CONFIG_REQUIRE_FOR_LOCK_SCREEN, false);
                CodePage = GetElementInt(settingsElem, ns, XML_CONFIG_CODE_PAGE, 0);
                SecurityProtocol = GetElementInt(settingsElem, ns, XML_CONFIG_SECURITY_PROTOCOL, 0);
                TURingWidthScalePercent = GetElementValue(settingsElem, ns, XML_CONFIG_TURING_WIDTH_SCALE, "100");
                TURingHeightScalePercent = GetElementValue(settingsElem, ns, XML_CONFIG_TURING_HEIGHT_SCALE, "100");
                SelectedCredential = GetElementValue(settingsElem, ns, XML_CONFIG_SELECTED_CREDENTIAL, "none");
                RemoteOnly = GetElementBool(settingsElem, ns, XML_CONFIG_REMOTE_ONLY, false);
                PasswordCaching = GetElementBool(settingsElem, ns, XML_CONFIG_PASSWORD_CACHING, false);
                // Same rule as the DirectAccess getter: an enum name in any case, or numeric text,
                // is accepted; anything else stores Never.
                DirectAccess = DirectAccessMode.TryParse(GetElementValue(settingsElem, ns, XML_CONFIG_DIRECT_ACCESS_MODE, "Never"), true, out DirectAccessMode mode) ? mode : DirectAccessMode.Never;
                DirectAccessCredential = GetElementValue(settingsElem, ns, XML_CONFIG_DIRECT_ACCESS_CREDENTIAL, "requestless");
                DirectAccessInterval = GetElementInt(settingsElem, ns, XML_CONFIG_DIRECT_ACCESS_INTERVAL, 0);
                DirectAccessNetworkLocationServer = GetElementValue(settingsElem, ns, XML_CONFIG_DA_NLS_NAME, "");
                DirectAccessDomainName = GetElementValue(settingsElem, ns, XML_CONFIG_DA_DOMAIN_NAME, "");
                DirectAccessInternetUrl = GetElementValue(settingsElem, ns, XML_CONFIG_DA_INTERNET_URL, "");
                OneTouchTimeout = GetElementValue(settingsElem, ns, XML_CONFIG_ONE_TOUCH_TIMEOUT, "60");
                // Goes through SetTrustedUsersWithString, so a missing element ends as an empty
                // list.
                SetTrustedUsersWithString(GetElementValue(settingsElem, ns, XML_CONFIG_TRUSTED_USERS, ""));
                DefaultDomain = GetElementValue(settingsElem, ns, XML_CONFIG_DEFAULT_DOMAIN, "");
                LoggingLevel = GetElementValue(settingsElem, ns, XML_CONFIG_LOGGING_LEVEL, "0");
                // A missing element becomes the default folder before the check. The folder is
                // then kept only if it exists or can be created. Otherwise a creatable parent,
                // then the default, is stored instead. An explicitly empty element stays empty and
                // turns logging off.
                LoggingLocation = ValidateLocation(GetElementValue(settingsElem, ns, XML_CONFIG_LOGGING_LOCATION, GetDefaultLoggingLocation()), GetDefaultLoggingLocation());
                BiometricIdentification = GetElementBool(settingsElem, ns, XML_CONFIG_BIOMETRIC_IDENTIFICATION, true);
                BiometricRead = GetElementValue(settingsElem, ns, XML_CONFIG_BIOMETRIC_READ, "nitgen");
                SuperUserPassword = GetElementValue(settingsElem, ns, XML_CONFIG_SUPERUSER_PASSWORD, "");
                CheckNetworkChanged = GetElementBool(settingsElem, ns, XML_CONFIG_CHECK_NETWORK_CHANGED, true);
            }
        }

        /// <summary>
        /// Returns "" for empty input. Returns the path itself when it exists or CreateDirectory
        /// succeeds. Otherwise it retries on ever shorter parent paths, and last of all repeats the
        /// whole check on defaultLocation with "" as its fallback. The recursion therefore goes at
        /// most one level deep and yields "" if the default also fails.
        /// </summary>
        private static string ValidateLocation(string location, string defaultLocation)
        {
            if (string.IsNullOrEmpty(location))
            {
                //an empty location is a valid way of saying don't log
                return "";
            }
            if (Directory.Exists(location))
            {
                //We already have a valid location
                return location;
            }
            // pos only drives the loop. After each failed attempt it is set from the backslash
            // search below.
            int pos = location.Length;
            while (pos > 0)
            {
                try
                {
                    //Try to create the location, will fail if the parent folders don't exist
                    Directory.CreateDirectory(location);
                    //This location works, so we can just return it
                    return location;
                }
                catch
                {
                    //Move up a level and try to create that
                    pos = location.LastIndexOf('\\');
                    // For "D:\logs\" the last backslash is the final character, so the search is
                    // repeated without it and finds the one before "logs". The next attempt is
                    // then "D:". If "D:\logs\app" fails but "D:\logs" can be created, the shorter
                    // "D:\logs" is what gets returned.
                    if (pos == location.Length - 1)
                    {
                        //account for trailing '\'
                        pos = location.Substring(0, location.Length - 1).LastIndexOf('\\');
                    }
                    // A path with no backslash left, such as "D:", ends the loop and the default
                    // is tried. A backslash at position 0 empties location and also ends the loop,
                    // because the while test needs pos > 0.
                    if (pos >= 0)
                    {
                        //This should strip off a level of the filepath
                        location = location.Substring(0, pos);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            //if we got to here then the location we had doesn't exist and none of its parents does exist
            //so try a default location
            return ValidateLocation(defaultLocation, "");
        }
        #endregion

        #region Attribute Parsing
        /// <summary>
        /// The default is formatted invariantly and passed as the element fallback, so a missing
        /// element parses back to defInt. Present text that is not an integer, including an empty
        /// element, also yields defInt.
        /// </summary>
        private static int GetElementInt(XmlElement settingsElem, string ns, string elemName, int defInt)
        {
            if (!int.TryParse(GetElementValue(settingsElem, ns, elemName, defInt.ToString(CultureInfo.InvariantCulture)), out var result))
            {
                result = defInt;
            }
            return result;
        }
        /// <summary>
        /// bool.TryParse accepts "True" or "false" in any case, but not "1" or "0". Those fall back
        /// to defaultBool, unlike in the registry format.
        /// </summary>
        private static bool GetElementBool(XmlElement settingsElem, string ns, string elemName, bool defaultBool)
        {
            if (!bool.TryParse(GetElementValue(settingsElem, ns, elemName, defaultBool.ToString()), out bool result))
            {
                result = defaultBool;
            }
            return result;
        }
        /// <summary>
        /// The XmlElement indexer returns the first child with that local name and namespace, or
        /// null; the default is used only then. An element that is present but empty yields "", not
        /// the default.
        /// </summary>
        private static string GetElementValue(XmlElement settingsElem, string ns, string elemName, string defaultValue)
        {
            return settingsElem[elemName, ns]?.InnerText ?? defaultValue;
        }
        #endregion
    }
}
