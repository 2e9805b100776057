/*
 * Runs the configuration store's Save and Load against a Mono registry kept in a temporary folder.
 * The tests check three things: settings round-trip, a missing or unparsable stored value leaves
 * the setting alone, and a policy key in either hive overrides the user key while a Wow6432Node
 * machine key does not. MonoRegistry is shared through the "Registry" collection, so all classes
 * in it see one registry folder and run one after another. Store is a singleton, so a value one
 * test sets is still there in the next test unless Load replaces it.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Jallavik.TalraTra.TalraTraInfoEx;
using Microsoft.Win32;
using Xunit;

namespace Talratra.Tests
{
    // Mono's registry in a temporary folder, for every test class that uses it (003 and 005).
    // Mono takes HKLM's folder from MONO_REGISTRY_PATH at its first registry use, but HKCU's from HOME
    // as read when the process started: so HKCU's folder is set directly, before any key is opened.
    public class MonoRegistry
    {
        /// <summary>
        /// Built once per collection, and it must run before anything opens a registry key. The
        /// reflection reaches Mono's internal KeyHandler, so it depends on those private field
        /// names.
        /// </summary>
        public MonoRegistry()
        {
            // A GUID-named folder gives each test run an empty registry of its own.
            string sDir = Path.Combine(Path.GetTempPath(), "infoex-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", sDir);
            Type handler = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler");
            // An empty handler table shows that no key has been opened yet, so the folder paths
            // have not been fixed and the variable just set can still take effect.
            Assert.Empty((ICollection)handler.GetField("key_to_handler", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            Assert.Equal(sDir, handler.GetField("machine_store", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            handler.GetField("user_store", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, sDir);
            Registry.CurrentUser.CreateSubKey("SOFTWARE").Close(); // there on every Windows
        }
    }

    /// <summary>
    /// Classes marked [Collection("Registry")] get this single MonoRegistry instance and do not run
    /// in parallel with each other.
    /// </summary>
    [CollectionDefinition("Registry")]
    public class RegistryCollection : ICollectionFixture<MonoRegistry> { }

    // TalraTraInfoEx (003): settings through RegistryHelper on Mono's registry.
    [Collection("Registry")]
    public class InfoExTests
    {
        const string Key = @"SOFTWARE\JALLAVIK\TalraTraCommunicator";
        readonly ConfigurationStore Store = ConfigurationStore.Instance;

        /// <summary>
        /// Passing false to DeleteSubKeyTree means a tree that is not there is skipped instead of
        /// throwing, so every test starts with none of these keys in either hive.
        /// </summary>
        public InfoExTests()
        {
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                foreach (string sKey in new[] { @"SOFTWARE\JALLAVIK", @"SOFTWARE\Policies", @"SOFTWARE\Wow6432Node" })
                    hive.DeleteSubKeyTree(sKey, false);
        }

        [Fact]
        public void SavedSettingsAndWindowPositionLoadBack()
        {
            Store.sMetaServerIntern = "meta.intern";
            Store.iMetaPortExtern = 8443;
            Store.bShowToast = false;
            // The top value 12.7 is expected back as 12, so its fraction does not survive the
            // round trip.
            Store.SetInfoWindowPosition(12.7, 34, 456, 789);
            Assert.True(Store.Save());

            // Different values here make it visible that Load, not leftover state, supplies the
            // asserted values.
            Store.sMetaServerIntern = "";
            Store.iMetaPortExtern = 0;
            Store.bShowToast = true;
            Store.SetInfoWindowPosition(0, 0, 0, 0);
            Assert.True(Store.Load());

            Store.GetInfoWindowPosition(out int top, out int left, out int height, out int width);
            Assert.Equal(new[] { 12, 34, 456, 789 }, new[] { top, left, height, width });
            Assert.Equal("meta.intern", Store.sMetaServerIntern);
            Assert.Equal(8443, Store.iMetaPortExtern);
            Assert.False(Store.bShowToast);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("x")]
        public void MissingOrUnreadableValueKeepsTheSetting(string sStored)
        {
            // With null the key exists but holds no iLanguage value; with "x" it holds a string
            // that cannot be read as an integer.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
                if (sStored != null) key.SetValue("iLanguage", sStored);
            Store.iLanguage = 7;
            Assert.True(Store.Load());
            Assert.Equal(7, Store.iLanguage);
        }

        /// <summary>
        /// A Policies key wins from the machine or the user hive, while a Wow6432Node key under the
        /// machine hive loses to the user's own value.
        /// </summary>
        [Theory]
        [InlineData(true, @"SOFTWARE\Policies\JALLAVIK\TalraTraCommunicator", true)]
        [InlineData(false, @"SOFTWARE\Policies\JALLAVIK\TalraTraCommunicator", true)]
        [InlineData(true, @"SOFTWARE\Wow6432Node\JALLAVIK\TalraTraCommunicator", false)]
        public void PolicyWinsOverTheUserAndTheMachineDefaultDoesNot(bool bMachine, string sKey, bool bWins)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
                key.SetValue("sHideInfoIfDomain", "user");
            using (RegistryKey key = (bMachine ? Registry.LocalMachine : Registry.CurrentUser).CreateSubKey(sKey))
                key.SetValue("sHideInfoIfDomain", "other");
            Assert.True(Store.Load());
            Assert.Equal(bWins ? "other" : "user", Store.sHideInfoIfDomain);
        }
    }
}
