/*
 * Backs the policies tab. It exposes the policy collection held in the shared Config, the default
 * policy with its enabled flag, and a multi-selection list that drives the edit command. The edit
 * and add commands open a PolicyDialog whose data context is a PolicyPropertiesViewModel. When the
 * dialog returns true, the result is written back into Config.Policies. Any PropertyChanged from
 * Config re-raises notification for the policy-bound properties, so the view rereads them. A
 * constructor flag switches the texts and which control groups are visible. SelectedPolicy must be
 * kept in step with the view through SelectOrDeselect before EditPolicy becomes executable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views.Dialogs;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    /// <summary>
    /// Configuration of policies.
    /// </summary>
    public class LyncPolicyViewModel : ControlsViewModelBase, IDataErrorInfo
    {
        #region private members

        /// <summary>
        /// class logger
        /// </summary>
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once by the constructor and never changed afterwards. It chooses between each pair
        /// of resource texts below, and which of AddUserVisibility and ButtonControlsVisibility is
        /// visible.
        /// </summary>
        private bool m_bIsCallFromUninstall;

        /// <summary>
        /// Select and/or change a policy.
        /// </summary>
        public List<LyncPolicy> m_SelectedPolicy;

        /// <summary>
        /// Created on the first get of EditPolicy and reused after that, so the view always binds
        /// to the same command instance.
        /// </summary>
        RelayCommand m_EditPolicy;

        /// <summary>
        /// Lazily created by the AddPolicy getter, like the other command fields.
        /// </summary>
        RelayCommand m_AddPolicy;

        /// <summary>
        /// Lazily created by the DiscardCommand getter.
        /// </summary>
        RelayCommand m_DiscardCommand;

        #endregion

        #region constructor
        /// <summary>
        /// The default ctor.
        /// </summary>
        public LyncPolicyViewModel(bool bIsCallFromUninstall = false)
        {
            // Header, description and help anchor are looked up by resource key. MainViewModel's
            // HelpExecuted passes the current page's sHelpAnchor to Tools.ShowHelp.
            this.sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "tabPolicies");
            this.sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "PolicyDescription");
            this.sHelpAnchor = ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_Policy");

            // Any config property change, whatever its name, is routed to config_PropertyChanged,
            // which re-raises the policy-bound properties.
            this.Config.PropertyChanged += new PropertyChangedEventHandler(config_PropertyChanged);
            m_bIsCallFromUninstall = bIsCallFromUninstall;
            // Starts as an empty list rather than null, so AreEditPropertiesEnabled and
            // SelectOrDeselect can read Count and call Add without a null check.
            SelectedPolicy = new List<LyncPolicy>();
        }
        #endregion

        #region public members

        /// <summary>
        /// AddUserVisibility and ButtonControlsVisibility are always opposites. With the flag true,
        /// the add controls collapse and the button controls show; with it false, the reverse.
        /// </summary>
        public Visibility AddUserVisibility
        {
            get
            {
                if (m_bIsCallFromUninstall)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public Visibility ButtonControlsVisibility
        {
            get
            {
                if (m_bIsCallFromUninstall)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        
        /// <summary>
        /// This and the next two getters choose between a normal and an uninstall resource key on
        /// each read, following the flag fixed at construction.
        /// </summary>
        public string sPolicyConfigMainInfo
        {
            get
            {
                if (m_bIsCallFromUninstall)
                    return ResourceServices.GetResourceText(Application.Current.Resources, "UserConfigUninstallMainInfo");
                else
                    return ResourceServices.GetResourceText(Application.Current.Resources, "UserConfigMainInfo");
            }
        }

        public string sGlobalPolicyInfo
        {
            get
            {
                if (m_bIsCallFromUninstall)
                    return ResourceServices.GetResourceText(Application.Current.Resources, "GlobalPolicyUninstallInfo");
                else
                    return ResourceServices.GetResourceText(Application.Current.Resources, "GlobalPolicyInfo");
            }
        }

        public string sNewPolicyInfo
        {
            get
            {
                if (m_bIsCallFromUninstall)
                    return ResourceServices.GetResourceText(Application.Current.Resources, "NewPolicyUninstallInfo");
                else
                    return ResourceServices.GetResourceText(Application.Current.Resources, "NewPolicyInfo");
            }
        }

        /// <summary>
        /// e.PropertyName is ignored and all four properties are raised. Views therefore rebind
        /// after any configuration change, including replacement of the whole Config.Policies
        /// collection.
        /// </summary>
        void config_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.RaisePropertyChanged(() => this.Policies);
            this.RaisePropertyChanged(() => this.DefaultLyncPolicy);
            this.RaisePropertyChanged(() => this.bIsSearchDefaultActive);
            this.RaisePropertyChanged(() => this.EmptyRecordMessageVisibility);
        }

        /// <summary>
        /// Null and empty collections both give Visible, and any entry gives Collapsed. For
        /// example, zero policies counts i = 0 and returns Visible, while three policies counts i =
        /// 3 and returns Collapsed.
        /// </summary>
        public Visibility EmptyRecordMessageVisibility
        {
            get
            {
                if (this.Config.Policies == null)
                    return System.Windows.Visibility.Visible;

                int i = 0;
                foreach (LyncPolicy Policy in this.Config.Policies)
                    i++;

                if (i > 0)
                    return System.Windows.Visibility.Collapsed;
                else
                    return System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Passes straight through to the default policy held by Config.Policies. The setter
        /// replaces it there and notifies.
        /// </summary>
        public LyncPolicy DefaultLyncPolicy
        {
            get
            {
                return this.Config.Policies.DefaultLyncPolicy;
            }
            set
            {
                this.Config.Policies.DefaultLyncPolicy = value;
                this.RaisePropertyChanged(() => this.DefaultLyncPolicy);
            }
        }

        /// <summary>
        /// Reads false when Config.Policies has no default policy, so a checkbox bound here starts
        /// unchecked.
        /// </summary>
        public bool bIsSearchDefaultActive
        {
            get
            {
                if (this.Config.Policies.DefaultLyncPolicy == null)
                    return false;

                return this.Config.Policies.DefaultLyncPolicy.bIsEnabled;
            }
            set
            {
                // activation of the search feature for known users
                this.Config.Policies.DefaultLyncPolicy.bIsEnabled = value;
                // The wait cursor is shown while Config.Users.RefreshDefaultClientPolicies runs on
                // the calling thread. It is cleared only after the change notification.
                Mouse.OverrideCursor = Cursors.Wait;
                // Runs after bIsEnabled has been written, so the refresh sees the new enabled
                // state of the default policy.
                this.Config.Users.RefreshDefaultClientPolicies(this.Config.Policies.DefaultLyncPolicy);
                this.RaisePropertyChanged(() => this.bIsSearchDefaultActive);
                Mouse.OverrideCursor = null;
            }
        }

        public LyncPolicyCollection Policies
        {
            get
            {
                return this.Config.Policies;
            }
            set
            {
                this.Config.Policies = value;
                this.RaisePropertyChanged(() => this.Policies);
            }
        }

        /// <summary>
        /// Enable or Disable each selected policy.
        /// </summary>
        public List<LyncPolicy> SelectedPolicy
        {
            get
            {
                return m_SelectedPolicy;
            }
            set
            {
                // Raising Policies as well makes bindings on the policy list re-evaluate whenever
                // the selection list object is replaced.
                m_SelectedPolicy = value;
                this.RaisePropertyChanged(() => this.SelectedPolicy);
                this.RaisePropertyChanged(() => this.Policies);
            }
        }

        public void ShowUserProperties()
        {
        }

        /// <summary>
        /// Applies the added and removed items of a selection change to SelectedPolicy. Every
        /// element must be a LyncPolicy, or the foreach cast throws. A null Selection clears the
        /// list and DeSelection is not read. Additions run before removals, so with list [B],
        /// Selection [A] and DeSelection [B], the result is [A]. List.Add does not check for
        /// duplicates, and Remove takes only the first match.
        /// </summary>
        public void SelectOrDeselect(System.Collections.IList Selection, System.Collections.IList DeSelection)
        {
            // manage multiple selections of client list
            if (Selection == null)
            {
                SelectedPolicy.Clear();
                return;
            }

            foreach (LyncPolicy pol in Selection)
                SelectedPolicy.Add(pol);

            foreach (LyncPolicy pol in DeSelection)
                SelectedPolicy.Remove(pol);
        }

        #region EditPolicy
        /// <summary>
        /// The command runs ShowPolicyProperties and is executable only while
        /// AreEditPropertiesEnabled returns true. ShowPolicyProperties depends on this, because it
        /// reads SelectedPolicy[0] without a count check.
        /// </summary>
        public ICommand EditPolicy
        {
            get
            {
                if (m_EditPolicy == null)
                    m_EditPolicy = new RelayCommand(() => this.ShowPolicyProperties(), () => AreEditPropertiesEnabled());

                return m_EditPolicy;
            }
        }

        /// <summary>
        /// True for one or more selected policies and false for zero.
        /// </summary>
        public bool AreEditPropertiesEnabled()
        {
            if (SelectedPolicy.Count == 0)
                return false;

            return true;
        }
        #endregion

        /// <summary>
        /// Cached after the first get; executing it opens ShowAddPolicy.
        /// </summary>
        public ICommand AddPolicy
        {
            get
            {
                if (m_AddPolicy == null)
                    m_AddPolicy = new RelayCommand(() => this.ShowAddPolicy());

                return m_AddPolicy;
            }            
        }
        #endregion

        #region public methods
        /// <summary>
        /// Edits every selected policy at once through one dialog. It expects at least one entry in
        /// SelectedPolicy, which EditPolicy's can-execute check ensures.
        /// </summary>
        public void ShowPolicyProperties()
        {
            #region show policy properties

            string sTitle = ResourceServices.GetResourceText(Application.Current.Resources, "EditPolicyTitle");
            string sPolicyName = ResourceServices.GetResourceText(Application.Current.Resources, "PolicyName");

            PolicyDialog Dialog = new PolicyDialog();

            Boolean? bActiveDefault = null;
            String sName = null;
            PolicyPropertiesViewModel PolicyContent;
            bool bIsActive;
            

            // set values
            if (SelectedPolicy.Count == 1)
            {
                // A single selection prefills both the enabled state and the name in the dialog.
                bActiveDefault = this.SelectedPolicy[0].bIsEnabled;
                sName = this.SelectedPolicy[0].sName;
            }
            else
            {
                // With several policies the name stays null and the enabled state becomes
                // tri-state. For example, [true, true] keeps true, while [true, false] turns null
                // at index 1 and the loop stops.
                bIsActive = this.SelectedPolicy[0].bIsEnabled;
                bActiveDefault = bIsActive;
                for (int i = 1; i < this.SelectedPolicy.Count; i++)
                {
                    if (bIsActive != this.SelectedPolicy[i].bIsEnabled)
                    {
                        // Value is indeterminate
                        bActiveDefault = null;
                        break;
                    }
                }
            }

            // The last argument is false here, where ShowAddPolicy passes its bnewPolicy flag as
            // true. No name is prefilled when more than one policy is selected.
            PolicyContent = new PolicyPropertiesViewModel(  sTitle,
                                                                sPolicyName,
                                                                "",                                           
                                                                bActiveDefault,
                                                                sName,
                                                                false);

            Dialog.DataContext = PolicyContent;
            // ShowDialog blocks until the dialog closes. Only a true result applies changes; false
            // or null leave the configuration untouched.
            Boolean? DialogResult = Dialog.ShowDialog();

            if (DialogResult == true)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                
                // property dialog confirmed
                bool? bActive = PolicyContent.bActive;

                // The cast of bActive requires the dialog to hold a definite value when confirmed,
                // or it throws InvalidOperationException. The value is applied to the whole
                // selection in one call.
                this.Config.Policies.ChangeAddressBookAvailability(this.SelectedPolicy, (bool)bActive);

                // Client policies are refreshed against the full collection before the list
                // binding is notified. The wait cursor stays on until both steps finish.
                this.Config.Users.RefreshClientPolicies(this.Policies);
                this.RaisePropertyChanged(() => this.Policies);

                Mouse.OverrideCursor = null;
            }
            #endregion
        }

        /// <summary>
        /// Opens the dialog with the enabled state preset to true and no name. A policy is created
        /// only if the dialog is confirmed.
        /// </summary>
        public void ShowAddPolicy()
        {
            #region Dialog view
            string sTitle = ResourceServices.GetResourceText(Application.Current.Resources, "AddPolicyTitle");
            string sPolicyName = ResourceServices.GetResourceText(Application.Current.Resources, "PolicyName");

            PolicyDialog Dialog = new PolicyDialog();

            bool bnewPolicy = true;

            PolicyPropertiesViewModel AddPolicyContent = new PolicyPropertiesViewModel(  sTitle,
                                                                                            sPolicyName,
                                                                                            "",
                                                                                            true,
                                                                                            null,
                                                                                            bnewPolicy);

            Dialog.DataContext = AddPolicyContent;
            Boolean? DialogResult = Dialog.ShowDialog();
                        
            if (DialogResult == true)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                
                String sPolicy = AddPolicyContent.sName;
                // A confirmed dialog must hold a non-null bActive, or this cast throws.
                bool bActive = (bool)AddPolicyContent.bActive;

                // Add Lync Policy
                if (this.Config.Policies.AddPolicy( sPolicy, bActive) == null)
                {
                    // A null result from AddPolicy is treated as a duplicate name. The cursor is
                    // reset before the blocking message box, so the warning is not shown under a
                    // wait cursor.
                    Mouse.OverrideCursor = null;
                                        
                    // policy has already been added
                    MessageBox.Show(ResourceServices.GetResourceText(Application.Current.Resources, "PolicyAlreadyExists"),
                                                                    sTitle,
                                                                    MessageBoxButton.OK,
                                                                    MessageBoxImage.Exclamation);

                    return;
                }
                // On success the cursor is reset here; on the duplicate path it was reset before
                // the early return.
                Mouse.OverrideCursor = null;
            }
            #endregion
        }

        /// <summary>
        /// Executable only while Config.bHasChanged is true. Executing it calls Config.Reset.
        /// </summary>
        public ICommand DiscardCommand
        {
            get
            {
                if (m_DiscardCommand == null)
                    m_DiscardCommand = new RelayCommand(() => this.Discard(), () => this.CanDiscard());


                return m_DiscardCommand;
            }
        }

        public bool CanDiscard()
        {
            return Config.bHasChanged;
        }

        public void Discard()
        {
            Config.Reset();
        }
        #endregion        
        #region internal methods
        /// <summary>
        /// Only in Wizard start mode does LoadVisibility matter, and there the page is invalid
        /// until it is Collapsed. Every other start type is valid. MainViewModel.ArePagesValid
        /// calls this for each page when either search option is on.
        /// </summary>
        internal override bool IsValid()
        {
            if (this.Config.eStartType == Model.E_STARTTYPE.Wizard)
            {
                if (this.LoadVisibility != Visibility.Collapsed)
                    return false;
            }

            return true;
        }

        public override void EndDialog(bool bIsCancel)
        {
        }
        #endregion

        #region IDataErrorInfo-Implementation

        /// <summary>
        /// Returning null for Error and for every column means this class never reports a
        /// validation error to the view.
        /// </summary>
        public string Error
        {
            get
            {
                return null;
            }
        }

        public string this[string columnName]
        {
            get
            {
                return null;
            }
        }
        #endregion
        /// <summary>
        /// Delegates directly to Config.ShowUserConfig.
        /// </summary>
        public void ShowUserConfig()
        {
            this.Config.ShowUserConfig();
        }
    
    }
}
