/*
 * Backs each settings page with shared header texts, a help anchor, a validity flag and two
 * visibility values that swap between a loading panel and the page's content grid. The constructor
 * subscribes to the busy notifications of the shared ConfigManager instance. A busy notification
 * for all views (null target) or for this exact runtime type raises a counter and shows the
 * loading panel. Other notifications lower the counter and bring the grid back once it reaches
 * zero, or at once on ERROR. Subclasses supply IsValid and EndDialog, and every setter raises a
 * property change.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using System.Windows.Media;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    public abstract class ControlsViewModelBase : ModelBase
    {
        /// <summary>
        /// Decides whether the page may be left; WizardViewModel calls it to enable its Next
        /// command and in ArePagesValid.
        /// </summary>
        internal abstract bool IsValid();

        public string sError;
        /// <summary>
        /// The grid starts visible and the loading panel collapsed, so a page shows its content
        /// until a busy notification arrives.
        /// </summary>
        private Visibility m_GridVisibility = System.Windows.Visibility.Visible;

        public string sHelpAnchor = null;

        private string m_sProgressInfo = null;

        public bool bValid
        {
            get
            {
                return m_bValid;
            }
            set
            {
                m_bValid = value;
                RaisePropertyChanged(() => bValid);
                
            }
        }

        private bool m_bValid = true;

        public Visibility LoadVisibility
        {
            get
            {
                return m_LoadVisibility;
            }
            set
            {
                m_LoadVisibility = value;
                RaisePropertyChanged(() => LoadVisibility);
            }
        }

        private Visibility m_LoadVisibility = System.Windows.Visibility.Collapsed;

        public Visibility GridVisibility
        {
            get
            {
                return m_GridVisibility;
            }
            set
            {
                m_GridVisibility = value;
                RaisePropertyChanged(() => GridVisibility);
            }
        }

        public string sProgressInfo
        {
            get
            {
                return m_sProgressInfo;
            }
            set
            {
                m_sProgressInfo = value;
                RaisePropertyChanged(() => sProgressInfo);
            }
        }

        public ControlsViewModelBase()
        {
            // Config is a field initializer, so it is already assigned when this constructor body
            // runs and the subscription cannot hit a null reference.
            Config.ConfigBusyChange += Config_ConfigBusyChange;
        }

        /// <summary>
        /// Counts outstanding busy notifications, so nested busy phases keep the loading panel up
        /// until each one has been matched by a completion.
        /// </summary>
        private int m_iBusyCounter = 0;
        /// <summary>
        /// Worked example with a null target: BUSY "A" sets the counter to 1 and shows "A"; BUSY
        /// "B" sets it to 2 and the text stays "A"; one completion leaves 1 and the grid hidden; a
        /// second leaves 0, shows its reason and restores the grid. An ERROR at 2 drops to 1 but
        /// restores the grid at once.
        /// </summary>
        void Config_ConfigBusyChange(object sender, E_CONFIGSTATUS eStatus, Type TargetView, string sReason)
        {
            if (TargetView == null)
            {
                if (eStatus == E_CONFIGSTATUS.BUSY)
                {
                    // For global notifications only the first busy reason is shown; later nested
                    // reasons do not replace it.
                    if (m_iBusyCounter == 0)
                    {
                        sProgressInfo = sReason;
                    }

                    m_iBusyCounter++;
                    GridVisibility = System.Windows.Visibility.Collapsed;
                    LoadVisibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    // Keeps the counter from going below zero when a completion arrives without a
                    // matching busy notification.
                    if (m_iBusyCounter > 0)
                    {
                        m_iBusyCounter--;
                    }

                    if (m_iBusyCounter == 0 || eStatus == E_CONFIGSTATUS.ERROR)
                    {
                        sProgressInfo = sReason;
                        LoadVisibility = System.Windows.Visibility.Collapsed;
                        GridVisibility = System.Windows.Visibility.Visible;
                    }

                }
            }
            else if (TargetView == GetType())
            {
                // Targeted notifications reach only instances whose runtime type equals TargetView
                // exactly, and unlike the global branch each busy reason replaces the progress
                // text.
                if (eStatus == E_CONFIGSTATUS.BUSY)
                {
                    m_iBusyCounter++;
                    sProgressInfo = sReason;
                    GridVisibility = System.Windows.Visibility.Collapsed;
                    LoadVisibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    if (m_iBusyCounter > 0)
                    {
                        m_iBusyCounter--;
                    }

                    if (m_iBusyCounter == 0 || eStatus == E_CONFIGSTATUS.ERROR)
                    {
                        sProgressInfo = sReason;
                        LoadVisibility = System.Windows.Visibility.Collapsed;
                        GridVisibility = System.Windows.Visibility.Visible;
                    }
                }
            }
        }

        private bool m_isCurrentPage;


        public bool IsCurrentPage
        {
            get { return m_isCurrentPage; }
            set
            {
                // Skips the notification when the value does not change; WizardViewModel sets this
                // flag to false on the page it leaves and to true on the one it shows.
                if (value == m_isCurrentPage)
                    return;

                m_isCurrentPage = value;

                RaisePropertyChanged(() => IsCurrentPage);
            }
        }
        /// <summary>
        /// A new brush is built on each read from Config.eStartType: light grey 240 in wizard mode,
        /// 249 otherwise.
        /// </summary>
        public Brush BackgroundColor
        {
            get
            {
                if (Config.eStartType == E_STARTTYPE.Wizard)
                {
                    return new SolidColorBrush(Color.FromRgb(240, 240, 240));
                }
                else
                {
                    return new SolidColorBrush(Color.FromRgb(249, 249, 249));
                }
            }
        }

        /// <summary>
        /// Closes the page's view; bIsCancel tells whether the user cancelled rather than
        /// confirmed.
        /// </summary>
        public abstract void EndDialog(bool bIsCancel);

        /// <summary>
        /// Every page reads the same ConfigManager instance, so busy events and the start type are
        /// common to all of them.
        /// </summary>
        public ConfigManager Config = ConfigManager.Instance;


        private string _sHeader;

        public string sHeader
        {
            get
            {
                return _sHeader;
            }
            set
            {
                _sHeader = value;
                RaisePropertyChanged(() => sHeader);
            }
        }

        private string _sHeaderDescription;

        public string sHeaderDescription
        {
            get
            {
                return _sHeaderDescription;
            }
            set
            {
                _sHeaderDescription = value;
                RaisePropertyChanged(() => sHeaderDescription);
            }
        }
    }
}
