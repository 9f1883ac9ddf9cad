/*
 * Checks LoginSettings, RegistryFolder and Logger against the machine registry and a per-test
 * temporary folder. Settings are written through one LoginSettings instance and read through
 * another. They are also exported to XML, imported back and deleted. RegistryFolder is driven
 * directly under the same settings key. The RegistryTest base clears that key before each test and
 * restores it afterwards, and this class deletes its folder, so no test sees another's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using EvlaBex;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    public class SettingsTests : RegistryTest
    {
        /// <summary>
        /// A new GUID per test instance keeps each test's files apart; "N" formats it as 32 hex
        /// digits without dashes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "SecurityTests-" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            Directory.CreateDirectory(folder);
        }

        public override void Dispose()
        {
            // The folder is removed before base.Dispose restores the registry; the recursive
            // delete also takes log files and imported log folders.
            Directory.Delete(folder, true);
            base.Dispose();
        }

        /// <summary>
        /// Returns a text snapshot of the settings. Lists are joined with "|", so two users become
        /// "a|b", and other values use ToString.
        /// </summary>
        private static Dictionary<string, string> AllSettings()
        {
            using (var settings = new LoginSettings())
            {
                // DeclaringType drops inherited properties and CanWrite drops read-only ones, so
                // only settings a caller can set are compared.
                return typeof(LoginSettings).GetProperties()
                    .Where(p => p.DeclaringType == typeof(LoginSettings) && p.CanWrite)
                    .ToDictionary(p => p.Name, p => p.GetValue(settings) is List<string> list ? string.Join("|", list) : p.GetValue(settings).ToString());
            }
        }

        private void SetEverySetting()
        {
            // No Save is called; the round-trip tests rely on a new instance reading these values
            // after this block disposes the settings. Where Unset_settings_read_as_their_defaults
            // checks a default, the value set here differs from it, so a lost setting shows up in
            // the comparison.
            using (var settings = new LoginSettings())
            {
                settings.RennenoIP = "auth.example.test";
                settings.RennenoPort = "8443";
                settings.RennenoContext = "sentry";
                settings.RennenoSSOPort = "9443";
                settings.RennenoSSOContext = "sso";
                settings.RennenoSecret = "s3cret";
                settings.RennenoSSL = true;
                settings.AllowDefaultAuthentication = true;
                settings.AllowOfflineAuthentication = true;
                settings.RennenoAllowSelfCert = false;
                settings.TestMode = true;
                settings.IgnoreDomainPrefix = false;
                settings.IgnoreDomainSuffix = false;
                settings.AllowUnknownUsersOnline = true;
                settings.AllowUnknownUsersOffline = true;
                settings.RequireForLockScreen = true;
                settings.CodePage = 1252;
                settings.SecurityProtocol = 0x0A;
                settings.TURingWidthScalePercent = "150";
                settings.TURingHeightScalePercent = "75";
                settings.SelectedCredential = "turing";
                settings.RemoteOnly = true;
                settings.PasswordCaching = true;
                settings.CheckNetworkChanged = false;
                settings.DirectAccess = LoginSettings.DirectAccessMode.AtInterval;
                settings.DirectAccessInterval = 180;
                settings.DirectAccessCredential = "push";
                settings.DirectAccessNetworkLocationServer = "nls.example.test";
                settings.DirectAccessDomainName = "corp.example.test";
                settings.DirectAccessInternetUrl = "http://127.0.0.1/";
                settings.DirectAccessFlag = true;
                settings.OneTouchTimeout = "90";
                settings.TrustedUsers = new List<string> { "alice", "bob" };
                settings.LoggingLevel = "3";
                // A Logger built from these settings writes inside the per-test folder.
                settings.LoggingLocation = folder;
                settings.DefaultDomain = "CORP";
                settings.BiometricIdentification = true;
                settings.BiometricRead = "native";
                settings.SuperUserPassword = "0c9669ec677a29edba9daea8a68227df";
            }
        }

        [Fact]
        public void What_one_LoginSettings_writes_a_new_one_reads()
        {
            SetEverySetting();
            using (var settings = new LoginSettings())
            {
                Assert.Equal("auth.example.test", settings.RennenoIP);
                Assert.True(settings.RennenoSSL);
                Assert.False(settings.RennenoAllowSelfCert);
                Assert.Equal(1252, settings.CodePage);
                Assert.Equal(180, settings.DirectAccessInterval);
                Assert.Equal(folder, settings.LoggingLocation);
            }
        }

        [Fact]
        public void Unset_settings_read_as_their_defaults()
        {
            // These are the defaults for an empty key. Import has defaults of its own: RennenoSSL
            // reads false here but true after a partial import.
            using (var settings = new LoginSettings())
            {
                Assert.Equal("", settings.RennenoIP);
                Assert.Equal("8080", settings.RennenoPort);
                Assert.Equal("pinsafe", settings.RennenoContext);
                Assert.False(settings.RennenoSSL);
                Assert.True(settings.RennenoAllowSelfCert);
                Assert.True(settings.IgnoreDomainPrefix);
                Assert.True(settings.CheckNetworkChanged);
                Assert.Equal(0, settings.CodePage);
                Assert.Equal("100", settings.TURingWidthScalePercent);
                Assert.Equal("60", settings.OneTouchTimeout);
                Assert.Equal("0", settings.LoggingLevel);
                Assert.Equal(LoginSettings.DirectAccessMode.Never, settings.DirectAccess);
                Assert.Empty(settings.TrustedUsers);
            }
        }

        [Fact]
        public void Trusted_users_and_DirectAccess_mode_survive_the_round_trip()
        {
            // Covers an empty list and names with a backslash and an at sign, so neither the
            // characters nor the emptiness may be lost in storage.
            foreach (var users in new[] { new List<string>(), new List<string> { "alice", @"CORP\bob", "carol@corp" } })
            {
                using (var settings = new LoginSettings()) settings.TrustedUsers = users;
                using (var settings = new LoginSettings()) Assert.Equal(users, settings.TrustedUsers);
            }
            // Each DirectAccessMode member must read back as the same member.
            foreach (LoginSettings.DirectAccessMode mode in Enum.GetValues(typeof(LoginSettings.DirectAccessMode)))
            {
                using (var settings = new LoginSettings()) settings.DirectAccess = mode;
                using (var settings = new LoginSettings()) Assert.Equal(mode, settings.DirectAccess);
            }
            // "DirectAccessMode" is the raw value name that the DirectAccess property reads. An
            // unknown stored name such as "Sometimes" reads as Never instead of throwing.
            using (var settings = new LoginSettings()) settings.SetString("DirectAccessMode", "Sometimes");
            using (var settings = new LoginSettings()) Assert.Equal(LoginSettings.DirectAccessMode.Never, settings.DirectAccess);
        }

        [Fact]
        public void Export_then_import_brings_every_setting_back()
        {
            SetEverySetting();
            var before = AllSettings();
            var file = Path.Combine(folder, "settings.xml");
            // DeleteSettings empties the key between export and import, so every value afterwards
            // can only have come from the file.
            using (var settings = new LoginSettings()) settings.SaveToFile(file);

            LoginSettings.DeleteSettings();
            using (var settings = new LoginSettings()) settings.LoadFromFile(file);

            var after = AllSettings();
            // The DirectAccess flag is the service's state, not a setting: export leaves it out.
            before.Remove("DirectAccessFlag");
            after.Remove("DirectAccessFlag");
            // Comparing the dictionaries covers every name and its text, so one setting lost or
            // changed fails the test.
            Assert.Equal(before, after);
        }

        [Fact]
        public void Import_fills_missing_elements_with_import_defaults_and_creates_the_logging_folder()
        {
            var logs = Path.Combine(folder, "logs", "today");
            var file = Path.Combine(folder, "partial.xml");
            // Only RennenoIP and LoggingLocation are given, and LoggingLocation names a two-level
            // folder that does not exist yet.
            File.WriteAllText(file, "<PINsafeLoginConfig xmlns=\"http://schema.vendor.example/login\">" +
                "<RennenoIP>auth.example.test</RennenoIP><LoggingLocation>" + logs + "</LoggingLocation></PINsafeLoginConfig>");

            using (var settings = new LoginSettings()) settings.LoadFromFile(file);

            using (var settings = new LoginSettings())
            {
                Assert.Equal("auth.example.test", settings.RennenoIP);
                Assert.Equal("8080", settings.RennenoPort);
                // RennenoSSL reads true though an unset setting reads false: import writes its own
                // default for a missing element.
                Assert.True(settings.RennenoSSL);
                Assert.Equal("none", settings.SelectedCredential);
                Assert.Equal("requestless", settings.DirectAccessCredential);
                Assert.True(settings.BiometricIdentification);
                Assert.Equal("nitgen", settings.BiometricRead);
                Assert.Equal(LoginSettings.DirectAccessMode.Never, settings.DirectAccess);
                Assert.Empty(settings.TrustedUsers);
                Assert.Equal(logs, settings.LoggingLocation);
            }
            // Import creates the missing logs/today folders itself.
            Assert.True(Directory.Exists(logs));
        }

        [Fact]
        public void Import_refuses_a_document_without_a_root_element()
        {
            var file = Path.Combine(folder, "empty.xml");
            // A declaration with no element is not well-formed XML, so loading it throws
            // XmlException.
            File.WriteAllText(file, "<?xml version=\"1.0\"?>");
            using (var settings = new LoginSettings())
            {
                // Set before the failed import; the fresh read below shows that the import changed
                // nothing stored.
                settings.RennenoIP = "kept";
                Assert.Throws<XmlException>(() => settings.LoadFromFile(file));
            }
            using (var settings = new LoginSettings()) Assert.Equal("kept", settings.RennenoIP);
        }

        [Fact]
        public void DeleteSettings_leaves_no_setting_behind_and_keeps_another_product_under_the_vendor_key()
        {
            SetEverySetting();
            // DeleteSettings removes the key itself, not just its values, and a new LoginSettings
            // reads the defaults again.
            LoginSettings.DeleteSettings();
            using (var key = Registry.LocalMachine.OpenSubKey(LoginSettings.WINLOGON_KEY))
            {
                Assert.Null(key);
            }
            using (var settings = new LoginSettings()) Assert.Equal("8080", settings.RennenoPort);

            // This key lies outside the settings key and must survive a second DeleteSettings,
            // which then runs with the settings key already absent.
            var other = @"SOFTWARE\Renneno Secure\Other Product";
            Registry.LocalMachine.CreateSubKey(other).Close();
            try
            {
                LoginSettings.DeleteSettings();
                using (var key = Registry.LocalMachine.OpenSubKey(other)) Assert.NotNull(key);
            }
            finally
            {
                // false: no exception is thrown if the key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(other, false);
            }
        }

        [Fact]
        public void RegistryFolder_reads_ints_from_DWORDs_and_numeric_strings_only_and_DWORDs_as_strings()
        {
            using (var registry = RegistryFolder.FolderFromLocalMachine(LoginSettings.WINLOGON_KEY))
            {
                registry.SetInt("Dword", 7);
                registry.SetString("Text", "42");
                registry.SetString("Word", "forty");
                // A DWORD of 7 reads as 7 and the string "42" parses to 42. "forty" and a missing
                // name both give the fallback -1. GetString turns the DWORD 7 into "7".
                Assert.Equal(7, registry.GetInt("Dword", -1));
                Assert.Equal(42, registry.GetInt("Text", -1));
                Assert.Equal(-1, registry.GetInt("Word", -1));
                Assert.Equal(-1, registry.GetInt("Missing", -1));
                Assert.Equal("7", registry.GetString("Dword"));
            }
        }

        [Fact]
        public void RegistryFolder_default_string_and_DeleteValue()
        {
            using (var registry = RegistryFolder.FolderFromLocalMachine(LoginSettings.WINLOGON_KEY))
            {
                // Before SetDefault the unnamed value is absent, so the argument comes back.
                Assert.Equal("none", registry.GetDefaultString("none"));
                registry.SetDefault("folder default");
                Assert.Equal("folder default", registry.DefaultString);

                registry.SetString("Name", "value");
                registry.DeleteValue("Name");
                // A deleted value behaves as missing, so GetString returns its second argument.
                Assert.Equal("gone", registry.GetString("Name", "gone"));
            }
        }

        [Fact]
        public void RegistryFolder_DeleteSubFolder_removes_the_sub_folder()
        {
            // The child is written and disposed before the parent deletes it, so no handle on it
            // is still held here.
            using (var child = RegistryFolder.FolderFromLocalMachine(LoginSettings.WINLOGON_KEY + @"\Child"))
            {
                child.SetString("Name", "value");
            }
            using (var parent = RegistryFolder.FolderFromLocalMachine(LoginSettings.WINLOGON_KEY))
            {
                parent.DeleteSubFolder("Child");
            }
            using (var key = Registry.LocalMachine.OpenSubKey(LoginSettings.WINLOGON_KEY + @"\Child"))
            {
                Assert.Null(key);
            }
        }

        /// <summary>
        /// Stores the level and location, then builds the Logger from those settings. The tests
        /// below use the Logger after the settings are disposed.
        /// </summary>
        private Logger LoggerAt(string level, string location)
        {
            using (var settings = new LoginSettings())
            {
                settings.LoggingLevel = level;
                settings.LoggingLocation = location;
                return new Logger(settings);
            }
        }

        [Fact]
        public void Logger_writes_lines_at_or_under_its_level_into_the_daily_file()
        {
            // Level 2 keeps the ERROR and INFO lines and drops DEBUG and TRACE, so the file holds
            // two lines. Its name is CydaLixCP followed by today's date in yyyyMMdd form.
            var logger = LoggerAt("2", folder);
            logger.LogError("error line");
            logger.LogInfo("info line");
            logger.LogDebug("debug line");
            logger.LogTrace("trace line");

            var lines = File.ReadAllLines(Path.Combine(folder, "CydaLixCP." + DateTime.Today.ToString("yyyyMMdd") + ".log"));
            Assert.Equal(2, lines.Length);
            // The level and the logging method's name come before the message.
            Assert.EndsWith(" ERROR LogError error line", lines[0]);
            Assert.EndsWith(" INFO LogInfo info line", lines[1]);
        }

        [Fact]
        public void Logger_writes_nothing_at_level_0_or_without_a_location()
        {
            // Level 0 writes nothing, so the folder stays empty.
            LoggerAt("0", folder).LogError("error line");
            Assert.Empty(Directory.GetFiles(folder));

            // With level 4 but an empty location, no log file may appear at this path at the
            // filesystem root.
            var rootLog = "/CydaLixCP." + DateTime.Today.ToString("yyyyMMdd") + ".log";
            LoggerAt("4", "").LogError("error line");
            Assert.False(File.Exists(rootLog));
        }
    }
}
