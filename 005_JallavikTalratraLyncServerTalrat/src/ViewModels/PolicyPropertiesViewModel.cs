/*
 * Holds the state of a policy properties dialog: title, header, description, policy name, active
 * flag and selected index, each raising a change notice when set. The constructor fills these in
 * and registers a Help command binding that opens the policy help anchor. bOkEnabled is computed
 * from bNew and sName, so the sName and bActive setters also raise a notice for it to make a bound
 * OK button re-check itself. RequestCloseEventArgs carries a fixed dialog result.
 */
using System;
using System.Windows;

using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using System.Windows.Input;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    class PolicyPropertiesViewModel : ModelBase
    {
        #region Constructors

        public PolicyPropertiesViewModel(
          String sTitle,
          String sHeader,
          String sDescription,
          Boolean? bActiveDefault,
          String sPolicyName,
          Boolean bNew = false)
        {
          
          this.sTitle = sTitle;
          this.sHeader = sHeader;
          this.sDescription = sDescription;
          // Nullable flag, so the caller can pass null as well as true or false.
          bActive = bActiveDefault;
          sName = sPolicyName;
          iSelectedPolicy = 0;
          // Assigned to the field, not the bNew property, so no change notice is raised during
          // construction.
          _bNew = bNew;
          CommandBinding loc_HelpBinding = new CommandBinding(ApplicationCommands.Help,
            HelpExecuted, HelpCanExecute);
          // Help is bound in this model's own CommandBindings, which the dialog window takes over
          // when it loads.
          CommandBindings.Add(loc_HelpBinding);
        }

        #endregion // Constructors

        #region HelpHandling

        private void HelpExecuted(Object sender, ExecutedRoutedEventArgs e)
        {
          Tools.ShowHelp(ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_Policy"));
        }
        private void HelpCanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
          // Help can be run at any time; no state is checked.
          e.CanExecute = true;
        }

        #endregion //HelpHandling
        #region DataMembers

        bool _bNew;

        #endregion //DataMembers
        #region Public Properties

        // It is a new rule
        public bool bNew
        {
          get { return _bNew; }
          set
          {
            _bNew = value;
            this.RaisePropertyChanged(() => this.bNew);
          }
        }

        String _sName;
        public String sName
        {
            get {return _sName;}
            set {
                _sName = value;
                this.RaisePropertyChanged(() => this.sName);
                // bOkEnabled has no backing field, so this notice is what makes bindings read it
                // again after the name changes.
                this.RaisePropertyChanged(() => this.bOkEnabled);
            }
        }

        Nullable<Boolean> _bActive;
        public Nullable<Boolean> bActive
        {
            get {return _bActive;}
            set {
                _bActive = value;
                this.RaisePropertyChanged(() => this.bActive);
                this.RaisePropertyChanged(() => this.bOkEnabled);
            }
        }
        string _sTitle;
        public string sTitle
        {
            get { return _sTitle; }
            set
            {
                _sTitle = value;
                this.RaisePropertyChanged(() => this.sTitle);
            }
        }

        string _sDescription;
        public string sDescription
        {
            get { return _sDescription; }
            set
            {
                _sDescription = value;
                this.RaisePropertyChanged(() => this.sDescription);
            }
        }

        string _sHeader;
        public string sHeader
        {
            get { return _sHeader; }
            set
            {
                _sHeader = value;
                this.RaisePropertyChanged(() => this.sHeader);
            }
        }

        int _iSelectedPolicy;
        public int iSelectedPolicy
        {
            get { return _iSelectedPolicy; }
            set 
            {
                _iSelectedPolicy = value;
                this.RaisePropertyChanged(() => this.iSelectedPolicy);
            }
        }
        public bool bOkEnabled 
        {
            get
            {
              // Only a new policy needs a name. Example: bNew true with sName "" gives false; bNew
              // false with sName null gives true.
              if (_bNew)
              {
                if (this.sName == null || this.sName == String.Empty)
                {
                  return false;
                }
              }
            return true;
           }
        }

        #endregion // Public Properties
    }

    public class RequestCloseEventArgs : EventArgs
    {
        public RequestCloseEventArgs(bool dialogResult)
        {
            DialogResult = dialogResult;
        }

        /// <summary>
        /// The private setter means the result can only be set through the constructor.
        /// </summary>
        public bool DialogResult { get; private set; }
    }
}
