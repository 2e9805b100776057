namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// State of the search settings in a GroupExpansion Web.config (WebServerTools.IsInstalledOrHasChanged).
    /// </summary>
    public enum E_WEBCONFIGSTATUS { UNKNOWN, ERROR, NotInstalled, Changed, NotChanged }

    /// <summary>
    /// Values of ValidationTextBox.Mask, given by name in markup.
    /// </summary>
    public enum ValidationTextBoxMaskType { Integer, IPorHost }
}
