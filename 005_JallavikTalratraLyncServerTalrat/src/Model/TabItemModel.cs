/*
 * Wraps one page view model as a tab with a bindable name and font colour. It listens to the
 * page's PropertyChanged, and when the page's bValid changes it colours the tab text red for false
 * and normal control text for true.
 */
using System;
using System.Windows.Media;
namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    using Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels;
    using System.ComponentModel;
    using System.Windows;


    public class TabItemModel: ModelBase
    {
        ControlsViewModelBase m_CurrentPage;
        public String m_TabName;
        /// <summary>
        /// Starts as normal text colour, even if the page given to the constructor is already
        /// invalid, until that page next reports bValid.
        /// </summary>
        public Brush m_FontColor = SystemColors.ControlTextBrush;

        /// <summary>
        /// ItemData must not be null, because the constructor subscribes to its PropertyChanged
        /// right away.
        /// </summary>
        public TabItemModel(String tabName, ControlsViewModelBase ItemData)
        {
            this.m_TabName = tabName;
            this.m_CurrentPage = ItemData;

            // Replacing CurrentPage later moves the handler to the new page.
            m_CurrentPage.PropertyChanged += m_CurrentPage_PropertyChanged;
        }

        private void m_CurrentPage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only bValid changes are acted on. The sender is cast to ControlsViewModelBase, which
            // holds for the pages this handler is attached to.
            if (e.PropertyName == "bValid")
            {
                if(((ControlsViewModelBase)sender).bValid == true)
                {
                    FontColor = SystemColors.ControlTextBrush;
                }
                else
                {
                    FontColor = System.Windows.Media.Brushes.Red;
                }
            }
        }

        public String TabName
        {
            get
            {
                return this.m_TabName;
            }
            set
            {
                this.m_TabName = value;
                this.RaisePropertyChanged(() => this.TabName);
            }
        }

        public Brush FontColor
        {
            get
            {
                return this.m_FontColor;
            }

            set
            {
                this.m_FontColor = value;
                this.RaisePropertyChanged(() => FontColor);
            }
        }

        public global::Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels.ControlsViewModelBase CurrentPage
        {
            get
            {
                return this.m_CurrentPage;
            }
            set
            {
                // Setting the same page again does nothing, so the handler is never attached twice
                // to one page.
                if (this.m_CurrentPage != value)
                {
                    this.m_CurrentPage.PropertyChanged -= m_CurrentPage_PropertyChanged;
                    this.m_CurrentPage = value;
                    this.m_CurrentPage.PropertyChanged += m_CurrentPage_PropertyChanged;
                    this.RaisePropertyChanged(() => this.CurrentPage);
                }
            }
        }
    }
}
