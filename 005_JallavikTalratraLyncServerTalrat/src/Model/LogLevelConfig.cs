/*
 * Pairs a log type with a numeric NLog level and keeps a localized description text in step with
 * that level. The constructor and the iLogLevel setter both call SetDescription, which builds a
 * resource key from a per-type prefix and the level's enum name and looks it up in the application
 * resources.
 */
using System.Windows;

using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    public class LogLevelConfig : ModelBase
    {
        public LogLevelConfig(E_LogType eType, NLogLevel nLogLevel)
        {
            _eType = eType;
            _iLogLevel = (int)nLogLevel;
            SetDescription();
        }

        private string _sDescription;
        private int _iLogLevel;
        private E_LogType _eType;

        public int iLogLevel
        {
            get { return _iLogLevel; }
            set
            {
                _iLogLevel = value;
                // The text is rebuilt before both notifications, so a view reading sDescription on
                // the level change sees the new text.
                SetDescription();
                RaisePropertyChanged(() => iLogLevel);
                RaisePropertyChanged(() => sDescription);
            }
        }

        public string sDescription
        {
            get 
            {
                return _sDescription;
            }
        }

        private void SetDescription()
        {
            // Other log types leave the previous description, null after construction.
            switch(_eType)
            {
                case E_LogType.FILE:
                    _sDescription = ResourceServices.GetResourceText(Application.Current.Resources, "FileLogLevel_" + ((NLogLevel)(iLogLevel)).ToString());
                    break;
                case E_LogType.EVENT_LOG:
                    _sDescription = ResourceServices.GetResourceText(Application.Current.Resources, "EventLogLevel_" + ((NLogLevel)(iLogLevel)).ToString());
                    break;
            }
        }
    }
}
