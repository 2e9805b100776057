namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    /// <summary>
    /// Start mode from the command line. ConfigManager.CreatePages adds the main pages in this
    /// order and indexes them by the numeric value.
    /// </summary>
    public enum E_STARTTYPE { Normal, Wizard, UnInstall, Update, Repair }

    public enum E_CONFIGSTATUS { FREE, BUSY, ERROR }

    public enum E_SAVESTATEMSGTYP { InProgress, Success, Error }

    public enum E_DIALOG_TYPE { Info, Question, YesNoCancel, Warn }

    public enum E_LogType { FILE, EVENT_LOG }
}
