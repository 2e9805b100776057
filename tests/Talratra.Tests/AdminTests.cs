using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Xunit;

// HKLM\SOFTWARE\JALLAVIK is shared with the TalraTraInfoEx tests (003): one collection keeps them apart.
[Collection("Registry")]
public class AdminTests
{
    // The web.nlog that setup copies into the web services, as the admin's build ships it in LyncWWW.
    static readonly string ShippedWebNlog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LyncWWW", "web.nlog");

    // NLogConfigurator is internal: it is reached by reflection.
    static readonly Type Configurator = typeof(ConfigurationStore).Assembly.GetType("Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.NLogConfigurator");

    /// <summary>
    /// GetMethod with a name alone finds only public methods and throws when the name is
    /// overloaded, so each method called here must stay public and unique by name.
    /// </summary>
    static object Call(object configurator, string sMethod, params object[] args)
    {
        return Configurator.GetMethod(sMethod).Invoke(configurator, args);
    }

    // The search connector (004) compiles the same Encryption; its copy reads what the admin writes.
    static string DecryptInConnector(string sCrypt)
    {
        // throwOnError is true, so the test fails at this call if the SearchConnector assembly
        // cannot be loaded.
        Type encryption = Type.GetType("Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common.Encryption, SearchConnector", true);
        return (string)encryption.GetMethod("DecryptString", new[] { typeof(string) }).Invoke(null, new object[] { sCrypt });
    }

    /// <summary>
    /// Each call gives a new folder under the temp path; the tests never delete it.
    /// </summary>
    static string NewDir()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    }

    [Fact]
    public void PasswordForWebConfig_IsTheSameCipherEachTime_AndTheConnectorDecryptsIt()
    {
        // The non-ASCII letter checks that the encoding round-trips beyond ASCII.
        var store = new ConfigurationStore { sDataSourcePass = "Geheim!ä1" };
        string sCrypt = store.sDataSourcePassCrypt;
        Assert.NotEqual("Geheim!ä1", sCrypt);
        // The cipher is deterministic: two stores with the same password give the same text, which
        // is what lets the config comparison see no change.
        Assert.Equal(sCrypt, new ConfigurationStore { sDataSourcePass = "Geheim!ä1" }.sDataSourcePassCrypt);
        Assert.Equal("Geheim!ä1", DecryptInConnector(sCrypt));
    }

    [Fact]
    public void NLogConfigurator_WritesTheStoreIntoWebNlog_AndKeepsTheRest()
    {
        string sDir = NewDir();
        File.Copy(ShippedWebNlog, Path.Combine(sDir, "web.nlog"));
        var store = new ConfigurationStore { sLogDirectory = Path.Combine(sDir, "Log"), sMaxLogFileSizeMB = "20", iLogLevelFile = (int)NLogLevel.Info, iLogLevelEventLog = (int)NLogLevel.Error };

        object configurator = Activator.CreateInstance(Configurator);
        // A missing web.nlog gives null rather than false.
        Assert.Equal(true, Call(configurator, "ReadConfigFile", sDir));
        // This is checked before writing: the shipped file differs from the store.
        Assert.Equal(true, Call(configurator, "HasChanges", store, true));
        Assert.Equal(true, Call(configurator, "ModifyAndWrite", sDir, store, true));

        object reread = Activator.CreateInstance(Configurator);
        Assert.Equal(true, Call(reread, "ReadConfigFile", sDir));
        // A fresh configurator that reads the written file sees no changes, so every value written
        // reads back as the store holds it.
        Assert.Equal(false, Call(reread, "HasChanges", store, true));

        XNamespace ns = "http://www.nlog-project.org/schemas/NLog.xsd";
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        XElement nlog = XDocument.Load(Path.Combine(sDir, "web.nlog")).Root;
        // Only targets and rules remain, in that order.
        Assert.Equal(new[] { "targets", "rules" }, nlog.Elements().Select(e => e.Name.LocalName));
        XElement[] targets = nlog.Element(ns + "targets").Elements().ToArray();
        Assert.Equal(new[] { "File", "EventLog" }, targets.Select(t => (string)t.Attribute(xsi + "type")));
        Assert.Equal(Path.Combine(sDir, "Log", "SearchLogIntern.log"), (string)targets[0].Attribute("fileName"));
        // 20 MB × 1024 × 1024 = 20971520 bytes.
        Assert.Equal("20971520", (string)targets[0].Attribute("archiveAboveSize"));
        Assert.Equal("9", (string)targets[0].Attribute("maxArchiveFiles"));
        Assert.Equal("SearchConnector", (string)targets[1].Attribute("source"));
        // One rule per target, in target order: file at Info, event log at Error.
        Assert.Equal(new[] { "Info", "Error" }, nlog.Element(ns + "rules").Elements().Select(l => (string)l.Attribute("minlevel")));
        Assert.Equal(new[] { "*", "*" }, nlog.Element(ns + "rules").Elements().Select(l => (string)l.Attribute("name")));
    }

    [Fact]
    public void NLogConfigurator_MissingWebNlog_GivesNull()
    {
        Assert.Null(Call(Activator.CreateInstance(Configurator), "ReadConfigFile", NewDir()));
    }

    [Fact]
    public void ConfigurationStore_RoundTripsThroughTheRegistry_WithThePasswordEncrypted()
    {
        var saved = new ConfigurationStore { bUseSearchIntern = true, sDataSourceHostName = "metahost", sDataSourcePort = "714", bUseDataSourceLdaps = true, sDataSourcePass = "Geheim!1", iLanguage = 1, iLogLevelFile = 4, sProductVersion = "1.2.3.4" };
        var helper = new RegistryHelper();
        string sError;
        try
        {
            Assert.True(helper.SaveToRegistry(saved));
            // Read back as ConfigManager.Load does.
            var loaded = new ConfigurationStore();
            foreach (var Property in loaded.GetPropertyDictionary())
            {
                // The property's current value goes in by ref, and it is set back only when the
                // registry read succeeds, so an absent value keeps the default.
                object o = Property.Value.GetValue(loaded, null);
                if (helper.TryGetRegistryValue(Property.Key, ref o, Property.Value.PropertyType))
                    Property.Value.SetValue(loaded, o, null);
            }
            Assert.True(loaded.IsEqual(saved));
            Assert.Equal("Geheim!1", loaded.sDataSourcePass);
            Assert.Equal("1.2.3.4", loaded.sProductVersion);

            string sStored = null;
            Assert.True(helper.TryGetRegistryValue("DataSourcePass", ref sStored, typeof(string)));
            // The registry holds the cipher, never the plain password.
            Assert.Equal(saved.sDataSourcePassCrypt, sStored);
        }
        finally
        {
            // This runs in finally so the shared registry key is gone even when an assertion
            // fails.
            Assert.True(helper.RemoveFromRegistry(out sError));
        }
        string sLang = null;
        // After removal nothing can be read back.
        Assert.False(helper.TryGetRegistryValue("Language", ref sLang, typeof(string)));
    }
}
