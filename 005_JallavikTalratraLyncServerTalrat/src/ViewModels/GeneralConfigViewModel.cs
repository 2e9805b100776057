/*
 * Backs the General tab: the header, description and help anchor come from resources, and two
 * search switches read and write Config.ConfigStore directly. Any change that Config reports
 * re-raises both switches so the view rereads the store, and it sets the text-box focus again.
 */
using System.Windows;

using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using System.ComponentModel;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    public class GeneralConfigViewModel : ControlsViewModelBase
    {
        /// <summary>
        /// Backing value for IsTextBoxFocused.
        /// </summary>
        private bool _isFocused;

        public GeneralConfigViewModel()
        {
            sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "tabGeneral");
            sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "GeneralDescription");
            
            sHelpAnchor = ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_General");
            // The handler is never detached here, so it runs on every Config change for as long as
            // Config holds it.
            Config.PropertyChanged += new PropertyChangedEventHandler(config_PropertyChanged);

        }

        void config_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Raised whichever Config property changed, since e.PropertyName is not checked.
            RaisePropertyChanged(() => this.bUseSearchIntern);
            RaisePropertyChanged(() => this.bUseSearchExtern);
            IsTextBoxFocused = true;
        }

        public bool IsTextBoxFocused
        {
            get { return _isFocused; }
            set
            {
                // If property has not changed, binding won't update even if you call
                // RaisePropertyChanged, so we first "leave" and then "re-enter" to trigger the
                // Binding update mechanism again, thereby triggering the GotFocus event in XAML
                if (_isFocused == value)
                {
                    // Example: when the value is already true and true is set again, this raises
                    // false and then true, giving two notices.
                    _isFocused = false;
                    RaisePropertyChanged(() => IsTextBoxFocused);
                }
                _isFocused = value;
                RaisePropertyChanged(() => IsTextBoxFocused);
            }
        }

        public bool bUseSearchIntern
        {
            // No local copy is kept: the getter reads the store each time, and the setter notifies
            // even when the value is unchanged.
            get { return Config.ConfigStore.bUseSearchIntern; }
            set { Config.ConfigStore.bUseSearchIntern = value; RaisePropertyChanged(() => bUseSearchIntern); }
        }
        public bool bUseSearchExtern
        {
            get { return Config.ConfigStore.bUseSearchExtern; }
            set { Config.ConfigStore.bUseSearchExtern = value; RaisePropertyChanged(() => bUseSearchExtern); }
        }

        internal override bool IsValid()
        {
            // Validation always passes, and EndDialog does nothing whether confirmed or cancelled;
            // the setters have already written each edit to ConfigStore.
            return true;
        }

        public override void EndDialog(bool bIsCancel)
        {
        }
    }
}
