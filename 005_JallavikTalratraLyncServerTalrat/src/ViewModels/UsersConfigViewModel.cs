/*
 * Lists the users of ConfigManager.Users through a filtered default collection view, keeps the
 * rows the user has selected in a list, and opens a dialog that gives all selected users one
 * client policy. Any ConfigManager property change re-raises notifications for the user view, the
 * policy name and the empty-list message, and refocuses the filter box. UsersPropertiesViewModel
 * backs that dialog: index 0 is a renamed clone of the default policy, followed by each configured
 * policy in order, and GetSelectPolicy maps the chosen index back to a policy. OK and Cancel both
 * end the view through ConfigManager.CloseUsersConfigView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Views.Dialogs;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels {
    internal class UsersConfigViewModel : ControlsViewModelBase
    {

        bool _isFocused = false;
        /// <summary>
        /// Filled by SelectOrDeselect and SelectUser; ShowUserProperties and
        /// PropertiesCommandEnable read it.
        /// </summary>
        List<LyncUser> _SelectedUsers;

        string m_sNewPolicyName = null;
        public string m_sUserFilter = null;
        private ICommand m_SelectAllUsers = null;
        private ICommand m_DeselectAllUsers = null;
        RelayCommand m_OKCommand = null;
        RelayCommand m_CancelCommand = null;

        bool _AllSelected = false;
        RelayCommand _PropertiesCommand = null;

        public UsersConfigViewModel()
        {

            sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "tabUsers");
            sHeaderDescription = ResourceServices.GetResourceText(Application.Current.Resources, "UsersDescription");
            sHelpAnchor = ResourceServices.GetResourceText(Application.Current.Resources, "hlp_anchor_Users");

            Config.PropertyChanged += config_PropertyChanged;
            // The loading panel is shown from the start; the base busy handler collapses it on a
            // completion notification, and until then IsValid blocks wizard progress.
            LoadVisibility = Visibility.Visible;
            SelectedUsers = new List<LyncUser>();

        }

        /// <summary>
        /// The property name is not checked, so every ConfigManager change refreshes all of these
        /// bindings.
        /// </summary>
        void config_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged<string>(() => sLyncPolicyName);
            IsTextBoxFocused = true;
            RaisePropertyChanged<ICollectionView>(() => Users);
            RaisePropertyChanged<Visibility>(() => EmptyRecordMessageVisibility);
        }

        /// <summary>
        /// Counts by enumerating the view, which yields only items that pass the current filter, so
        /// the message appears when a filter matches nothing; before Users is first read the view
        /// is null and the message is shown.
        /// </summary>
        public Visibility EmptyRecordMessageVisibility
        {
            get
            {
                if (_UsersView == null)
                {
                    return Visibility.Visible;
                }

                int iCount = 0;
                foreach (object obj in _UsersView)
                {
                    iCount++;
                }

                if (iCount > 0)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Assigned only in the Users getter, so it stays null until something reads Users.
        /// </summary>
        private ICollectionView _UsersView
        {
            get;
            set;
        }

        public bool IsTextBoxFocused
        {
            get
            {
                return _isFocused;
            }
            set
            {
                // When the value is already the same, it is first set to false and announced, so
                // setting true again still gives bindings a false-to-true change.
                if (_isFocused == value)
                {
                    _isFocused = false;
                    RaisePropertyChanged<bool>(() => IsTextBoxFocused);
                }
                _isFocused = value;
                RaisePropertyChanged<bool>(() => IsTextBoxFocused);
            }
        }

        public ICollectionView Users
        {
            get
            {
                // Each read takes the default view of Config.Users, which every binding to that
                // collection shares, and assigns the filter again; WPF collection views refresh
                // when Filter is assigned, so raising a change for Users reapplies the filter.
                _UsersView = CollectionViewSource.GetDefaultView(Config.Users);
                _UsersView.Filter = UserFilter;
                return _UsersView;
            }
        }

        public List<LyncUser> SelectedUsers
        {
            get
            {
                return _SelectedUsers;
            }
            set
            {
                _SelectedUsers = value;
                RaisePropertyChanged<List<LyncUser>>(() => SelectedUsers);
            }
        }

        /// <summary>
        /// A null filter keeps every user; otherwise string.Contains matches case-sensitively on
        /// display name, account name and then client policy, so "ann" matches "Joanna" but not
        /// "Anna", and an empty filter matches everyone.
        /// </summary>
        bool UserFilter(object item)
        {
            if (sUserFilter == null) 
            {
                return true;
            }

            LyncUser user = item as LyncUser;

            bool b = user.sDisplayName.Contains(sUserFilter) || user.sSamAccountName.Contains(sUserFilter);

            if (!b && user.sClientPolicy != null)
            {  
               b = ((user.sClientPolicy.Contains(sUserFilter)));
            }
            return b;
        }

        /// <summary>
        /// Holds the policy name handed to CloseUsersConfigView; setting it refreshes the user
        /// view.
        /// </summary>
        public string sLyncPolicyName
        {
            get
            {
                return m_sNewPolicyName;
            }
            set
            {
                m_sNewPolicyName = value;
                RaisePropertyChanged<string>(() => sLyncPolicyName);
                Users.Refresh();
                RaisePropertyChanged<ICollectionView>(() => Users);
            }
        }

        public string sUserFilter
        {
            get
            {
                return m_sUserFilter;
            }
            set
            {
                m_sUserFilter = value;
                RaisePropertyChanged<string>(() => sUserFilter);
                RaisePropertyChanged<ICollectionView>(() => Users);
                RaisePropertyChanged<Visibility>(() => EmptyRecordMessageVisibility);
            }
        }

        public ICommand SelectAllUsers
        {
            get
            {
                if (m_SelectAllUsers == null)
                {
                    m_SelectAllUsers = new RelayCommand(SelectAllUsersMethod);
                }
                return m_SelectAllUsers;
            }
        }

        public ICommand DeselectAllUsers
        {
            get
            {
                if (m_DeselectAllUsers == null)
                {
                    m_DeselectAllUsers = new RelayCommand(DeselectAllUsersMethod);
                }
                return m_DeselectAllUsers;
            }
        }

        private void RefreshUsers()
        {
        }

        public ICommand OKCommand
        {
            get
            {
                if (m_OKCommand == null)
                {
                    m_OKCommand = new RelayCommand(() => {
                        EndDialog(false);
                    });
                }
                return m_OKCommand;
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (m_CancelCommand == null)
                {
                    m_CancelCommand = new RelayCommand(() => {
                        EndDialog(true);
                    });
                }
                return m_CancelCommand;
            }
        }

        /// <summary>
        /// Passes the current policy name and the cancel flag to ConfigManager, which closes the
        /// view.
        /// </summary>
        public override void EndDialog(bool bIsCancel)
        {
            Config.CloseUsersConfigView(this.sLyncPolicyName, bIsCancel);
        }

        /// <summary>
        /// Selects or deselects through Config.Users itself, not through SelectedUsers, and raises
        /// no change for AllSelected.
        /// </summary>
        public bool AllSelected
        {
            get
            {
                return _AllSelected;
            }
            set
            {
                _AllSelected = value;
                if (_AllSelected)
                {
                    Config.Users.SelectAll();
                }
                else
                {
                    Config.Users.DeselectAll();
                }
            }
        }

        public ICommand PropertiesCommand {
            get
            {
                if (_PropertiesCommand == null)
                {
                    _PropertiesCommand = new RelayCommand(() =>
                    {
                        ShowUserProperties();
                    }, () =>
                    {
                        return PropertiesCommandEnable();
                    });
                }
                return _PropertiesCommand;
            }
        }

        /// <summary>
        /// RelayCommand calls this to enable Properties only when at least one user is selected.
        /// </summary>
        public bool PropertiesCommandEnable()
        {
            if (SelectedUsers.Count == 0)
            {
                return false;
            }
            return true;
        }

        public void ShowUserProperties()
        {
            if (SelectedUsers.Count == 0)
            {
                return;
            }

            string sTitle = ResourceServices.GetResourceText(Application.Current.Resources, "UsersPolicyPropertyTitle");
            string sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "UsersPolicyPropertyHeader");
            string sSelectedPolicy = null;

            // With one user the singular header is used and that user's policy is preselected.
            if (SelectedUsers.Count == 1)
            {
                sSelectedPolicy = SelectedUsers[0].sClientPolicy;
                sHeader = ResourceServices.GetResourceText(Application.Current.Resources, "UserPolicyPropertyHeader");

            }
            else
            {
                // With several users a policy is preselected only if all of them share it:
                // policies A, A, B give null, so no name matches and the dialog's index stays 0,
                // the global entry.
                sSelectedPolicy = SelectedUsers[0].sClientPolicy;
                for (int i = 1; i < SelectedUsers.Count; i++)
                {
                    if (sSelectedPolicy != SelectedUsers[i].sClientPolicy)
                    {
                        sSelectedPolicy = null;
                        break;
                    }
                }
            }
            // The description is passed empty.
            UsersPropertiesViewModel oVM = new UsersPropertiesViewModel(sTitle,
                sHeader, 
                "",
                sSelectedPolicy);

            UserDialog oDLg = new UserDialog();
            oDLg.DataContext = oVM;

           // ShowDialog returns a nullable bool; only an explicit true applies the change, while
           // false or null leaves users unchanged.
           var bRes = oDLg.ShowDialog();

           if (bRes == true)
           {
               // Shows the wait cursor while the policy is applied; setting null restores normal
               // cursor handling.
               Mouse.OverrideCursor = Cursors.Wait;
               LyncPolicy selectedPolicy = oVM.GetSelectPolicy();
               Config.Users.ChangePolicy(SelectedUsers, selectedPolicy);
               Mouse.OverrideCursor = null;
           }
        }

        private void SelectAllUsersMethod()
        {
            Config.Users.SelectAll();
        }

        private void DeselectAllUsersMethod()
        {
            Config.Users.DeselectAll();
        }

        /// <summary>
        /// In wizard mode the page is invalid while its loading panel is visible; under any other
        /// start type it is always valid.
        /// </summary>
        internal override bool IsValid()
        {
            if (Config.eStartType == E_STARTTYPE.Wizard && LoadVisibility != Visibility.Collapsed)
            {
                return false;
            }
            return true;
        }

        public void ClearUserSelection()
        {
        }

        /// <summary>
        /// Mirrors a selection change: null Selection clears the list; otherwise added items are
        /// appended and removed items dropped, so DeSelection must be non-null whenever Selection
        /// is.
        /// </summary>
        public void SelectOrDeselect (System.Collections.IList Selection, System.Collections.IList DeSelection)
        {
            if (Selection == null)
            {
                SelectedUsers.Clear();
            }
            else
            {
                foreach (LyncUser user in Selection)
                {
                    SelectedUsers.Add(user);
                }

                foreach (LyncUser user in DeSelection)
                {
                    SelectedUsers.Remove(user);
                }
            }
        }

        /// <summary>
        /// Adds the user only if it is not already in the list.
        /// </summary>
        public void SelectUser(LyncUser user)
        {
            if (SelectedUsers.Contains(user) == false)
            {
                SelectedUsers.Add(user);
            }
        }
    }

    /// <summary>
    /// Dialog model for picking one policy: a list of policies plus the index of the chosen one.
    /// </summary>
    public class UsersPropertiesViewModel : TalratraServerAdmin.Model.ModelBase
    {

        public ObservableCollection<LyncPolicy> _ListValue;

        private string _sTitle;

        /// <summary>
        /// Binds Help to the users help anchor, then fills the list and sets the preselected index
        /// from sSelectedPolicy.
        /// </summary>
        public UsersPropertiesViewModel(string sTitle, string sHeader, string sDescription, string sSelectedPolicy)
        {
            this.sTitle = sTitle;
            this.sHeader = sHeader;
            this.sDescription = sDescription;


            CommandBinding oHelpCommand = new CommandBinding(
                 ApplicationCommands.Help,
                 HelpExecuted,
                 HelpCanExecute);
            
            CommandBindings.Add(oHelpCommand);

            fillListvalue(sSelectedPolicy);

        }

        void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Common.Tools.ShowHelp(Common.ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "hlp_anchor_Users"));
        }

        void HelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Worked example: with Policies [P1, P2] and sSelectedPolicy "P2" the list becomes
        /// [&lt;Global Policy&gt;, P1, P2] and iSelectedPolicy becomes 2. "Global" selects index 0,
        /// and a policy named "Global" in the loop would override that.
        /// </summary>
        public void fillListvalue(string sSelectedPolicy)
        {
            _ListValue = new ObservableCollection<LyncPolicy>();

            LyncPolicy oGlobal = (LyncPolicy)ConfigManager.Instance.Policies.DefaultLyncPolicy.Clone();

            if (sSelectedPolicy == "Global")
            {
                iSelectedPolicy = 0;
            }

            // The display name is set on the object returned by Clone, the one shown at index 0.
            oGlobal.sName = "<Global Policy>";
            ListValue.Add(oGlobal);

            int i = 1;            
            foreach (LyncPolicy policy in Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model.ConfigManager.Instance.Policies)
            {
                _ListValue.Add(policy);

                if (sSelectedPolicy == policy.sName)
                {
                    iSelectedPolicy = i;
                }
                i++;
            }            

        }

        public ObservableCollection<LyncPolicy> ListValue
        {
            get { return _ListValue; }
        }

        private string _sDescription;

        private string _sHeader;

        public string sTitle
        {
            get
            {
                return _sTitle;
            }
            set
            {
                _sTitle = value;
                RaisePropertyChanged(() => sTitle);
            }
        }

        public string sDescription
        {
            get
            {
                return _sDescription;
            }
            set
            {
                _sDescription = value;
                RaisePropertyChanged(() => sDescription);
            }
        }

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

        private int _iSelectedPolicy;
        public int iSelectedPolicy
        {
            get
            {
                return _iSelectedPolicy;
            }
            set
            {
                _iSelectedPolicy = value;
                RaisePropertyChanged(() => iSelectedPolicy);
            }
        }

        /// <summary>
        /// Index 0 returns DefaultLyncPolicy itself rather than the renamed clone; any other index
        /// reads Policies at index minus one, matching the order in which fillListvalue added them.
        /// </summary>
        public LyncPolicy GetSelectPolicy()
        {
            if (iSelectedPolicy == 0) 
            {
                return TalratraServerAdmin.Model.ConfigManager.Instance.Policies.DefaultLyncPolicy;
            }
            return TalratraServerAdmin.Model.ConfigManager.Instance.Policies[iSelectedPolicy - 1];
        }
    }
}
