using System.Runtime.InteropServices;

namespace EGoogleContactsReplicator
{
    /// <summary>
    /// Configuration of the Google contacts source by the host: the client-secret file and the attribute list.
    /// </summary>
    [ComVisible(true)]
    [Guid("3C0E7B52-6A41-4F0B-9D2E-8B5F1C7A4E63")]
    public interface IEGoogleContactsConfig
    {
        int ResetAuthStore();
        int ReadConfigurationData(string sPathClientId, out string sClientId, out string sClientPass);
        int SetConfigurationData(string sPathClientId);
        int GetConfigurationData(out string sXmlAttributes);
        int EncodeConfigurationData(string sPathClientId);
    }
}
