/*
 * Holds the one shared list of editable working copies of users, together with a separate list of
 * originals used as the baseline. CloneFromOriginal rebuilds the working list from clones of the
 * originals and subscribes to each clone's PropertyChanged. HasChanged and GetModifiedUsers match
 * working users to originals by sIdentity and compare them with LyncUser.CompareTo. The selection
 * and policy methods edit the working users in place and reach OnUserChange either directly or
 * through the per-user subscription. OnUserChange stays silent while bLoadInProgress is set, so a
 * rebuild raises a single UserChange at its end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    public class LyncUsersCollection : ObservableCollection<LyncUser>
    {
        #region Logger
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        #endregion


        #region Singleton
        /// <summary>
        /// volatile plus the double-checked lock in Instance ensure that concurrent first reads
        /// create a single instance.
        /// </summary>
        private static volatile LyncUsersCollection _Instance;
        /// <summary>
        /// The same lock object also guards the bulk edits below, so those edits and the creation
        /// of the instance never overlap.
        /// </summary>
        private static Object m_SyncRoot = new Object();

        public static LyncUsersCollection Instance
        {
            get
            {
                if (_Instance == null)
                {
                    lock (m_SyncRoot)
                    {
                        if (_Instance == null)
                            _Instance = new LyncUsersCollection();
                    }
                }
                return _Instance;
            }
        }
        #endregion

        /// <summary>
        /// saves the original users
        /// </summary>
        private List<LyncUser> m_LyncUserOriginal=new List<LyncUser>();

        /// <summary>
        /// Set during CloneFromOriginal; while it is true, several methods return early and
        /// OnUserChange raises nothing.
        /// </summary>
        public bool bLoadInProgress;

        public bool bIsFilled;

        /// <summary>
        /// Returns the live list, not a copy, and nothing in this class adds to it, so callers fill
        /// it before calling CloneFromOriginal.
        /// </summary>
        public List<LyncUser> LyncUserOriginal
        {
            get { return m_LyncUserOriginal; }
        }

        private LyncUsersCollection()
        {
            m_Log.Trace(@"LyncUsersCollection ENTER");
            // Add, remove and clear on the list itself also reach OnUserChange, but they stay
            // silent during a load.
            CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(LyncUsersCollection_CollectionChanged);
        }

        private void LyncUsersCollection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnUserChange();
        }

        /// <summary>
        /// Users are matched by sIdentity, not by reference, so a clone or an original finds its
        /// working copy; a null or unknown user is ignored. A subscribed user also raises
        /// UserChange from the setter, so listeners can get the event twice.
        /// </summary>
        public void SelectOrDeselect(LyncUser usr)
        {
            if (usr == null)
                return;
            LyncUser FoundUser = this.Where(z => z.sIdentity == usr.sIdentity).FirstOrDefault();
            if (FoundUser != null)
            {
                if (FoundUser.bIsSelected == true)
                    FoundUser.bIsSelected = false;
                else
                    FoundUser.bIsSelected = true;
                OnUserChange();
            }
        }
        public void SelectUser(LyncUser usr)
        {
            if (usr == null)
                return;
            LyncUser FoundUser = this.Where(z => z.sIdentity == usr.sIdentity).FirstOrDefault();
            if (FoundUser != null)
            {
                FoundUser.bIsSelected = true;
                OnUserChange();
            }
        }
        public void DeselectUser(LyncUser usr)
        {
            if (usr == null)
                return;
            LyncUser FoundUser = this.Where(z => z.sIdentity == usr.sIdentity).FirstOrDefault();
            if (FoundUser != null)
            {
                FoundUser.bIsSelected = false;
                OnUserChange();
            }
        }

        /// <summary>
        /// Each user must have a policy, because its CompareTo is called here. Users whose policy
        /// compares equal to the old one get the new one through the setter, which raises each
        /// user's notifications.
        /// </summary>
        public void ChangePolicy(LyncPolicy OldClientPolicy, LyncPolicy NewClientPolicy)
        {
            lock (m_SyncRoot)
            {
                for (int i = 0; i < Count; i++)
                {
                    if (this[i].ClientPolicy.CompareTo(OldClientPolicy) == 0)
                    {
                        this[i].ClientPolicy = NewClientPolicy;
                    }
                }
            }
        }
        /// <summary>
        /// Writes the backing field directly, so bound views get no per-property notification; only
        /// the single UserChange at the end announces the edit.
        /// </summary>
        public void ChangePolicy(List<LyncUser> Users, LyncPolicy NewClientPolicy)
        {
            lock (m_SyncRoot)
            {
                for (int i = 0; i < Count; i++)
                {
                    if (Users.Contains(this[i]))
                    {
                        this[i].m_ClientPolicy = NewClientPolicy;
                    }
                }

                OnUserChange();
            }
        }

        /// <summary>
        /// Returns false while loading or when there are no originals; otherwise it returns true at
        /// the first original whose working copy differs. A missing working copy makes Find return
        /// null, and CompareTo(null) returns -1, so that also counts as changed.
        /// </summary>
        public bool HasChanged()
        {
            bool bModifiedOccured = false;

            if (bLoadInProgress == false)
            {
                if (LyncUserOriginal.Count > 0)
                {
                    foreach (LyncUser usrOriginal in LyncUserOriginal)
                    {
                        LyncUser usr4Compare = this.ToList().Find(x => x.sIdentity == usrOriginal.sIdentity);
                        if (usrOriginal.CompareTo(usr4Compare) != 0)
                        {
                            bModifiedOccured = true;
                            break;  
                        }
                    }
                }
            }
            return bModifiedOccured;
        }

        public void CloneFromOriginal()
        {
            m_Log.Trace("CloneFromOriginal ENTER");
            // A rebuild already in progress is not restarted.
            if (bLoadInProgress == true)
                return;
            try
            {
                lock (m_SyncRoot)
                {
                    m_Log.Trace("m_LyncUserOriginal.Count:"+m_LyncUserOriginal.Count.ToString());
                    bLoadInProgress = true;
                    foreach (LyncUser usr in this)
                    {
                        // Handlers are detached before Clear so that the discarded users stop
                        // raising UserChange.
                        usr.PropertyChanged -= usr4Add_PropertyChanged;
                    }
                    this.Clear();
                    foreach (LyncUser user2Add in m_LyncUserOriginal)
                    {
                        var u4Add = user2Add.Clone() as LyncUser;
                        this.Add(u4Add);
                        // Clone already copied this policy; the assignment only raises the
                        // setter's notifications again, with UserChange still suppressed by the
                        // load flag.
                        u4Add.ClientPolicy = user2Add.ClientPolicy;
                        // The handler is attached after the clone is added, so later edits to it
                        // raise UserChange.
                        u4Add.PropertyChanged += usr4Add_PropertyChanged;
                    }
                    bLoadInProgress = false;
                    // The flag is cleared before this call; otherwise OnUserChange would suppress
                    // the one notification for the rebuild.
                    OnUserChange();
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Error in User Cloning", ex);
            }
            m_Log.Trace("CloneFromOriginal EXIT");
        }

        private void usr4Add_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnUserChange();
        }

        /// <summary>
        /// Discards every working edit by rebuilding from the originals.
        /// </summary>
        public void Reset()
        {
            CloneFromOriginal();
        }

        #region Selection
        private void ChangeSelection(bool bIsSelected)
        {
            if (bLoadInProgress == true)
                return;
            try
            {
                lock (m_SyncRoot)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        // Only users whose flag actually changes are written, so unchanged users
                        // raise no notifications.
                        if (this[i].bIsSelected != bIsSelected)
                        {
                            this[i].bIsSelected = bIsSelected;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Error in User SelectAll", ex);
            }
        }

        /// <summary>
        /// Each user must have a policy. The current policy is looked up by name, and it is
        /// replaced only when its CompareTo against the looked-up policy returns a positive value.
        /// </summary>
        public void RefreshClientPolicies(LyncPolicyCollection policies)
        {
            for (int i = 0; i < Count; i++)
            {
                LyncPolicy NewClientPolicy = policies.GetPolicyByName(this[i].ClientPolicy.sName);
                if (this[i].ClientPolicy.CompareTo(NewClientPolicy) > 0)
                {
                    this[i].ClientPolicy = NewClientPolicy;
                }
            }
            OnUserChange();
        }

        public void RefreshDefaultClientPolicies(LyncPolicy DefaultLyncPolicy)
        {
            for (int i = 0; i < Count; i++)
            {
                // Only users whose current policy is named "Global" receive the default policy.
                if (this[i].ClientPolicy.sName == "Global")
                {
                    this[i].ClientPolicy = DefaultLyncPolicy;
                }
            }
            OnUserChange();
        }

        public void SelectAll()
        {
            ChangeSelection(true);
        }

        public void DeselectAll()
        {
            ChangeSelection(false);
        }

        public void SetLyncPolicyIfSelected(LyncPolicy NewClientPolicy)
        {
            if (bLoadInProgress == true)
                return;
            try
            {
                lock (m_SyncRoot)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        if (this[i].bIsSelected == true)
                        {
                            this[i].ClientPolicy = NewClientPolicy;
                        }
                        // The selection is cleared on every user, not only on those that changed,
                        // so nothing is selected afterwards.
                        this[i].bIsSelected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Error in User SetLyncPolicyIfSelected", ex);
            }
        }
        #endregion

        /// <summary>
        /// Returns an empty list while loading. A working user with no original is logged and left
        /// out, and after an exception the users collected so far are still returned.
        /// </summary>
        public List<LyncUser> GetModifiedUsers()
        {
            List<LyncUser> ModifiedUser = new List<LyncUser>();
            if (bLoadInProgress == true)
                return ModifiedUser;
            try
            {
                lock (m_SyncRoot)
                {

                    foreach (LyncUser user in this)
                    {
                        LyncUser compareOriginal = m_LyncUserOriginal.Find(x => x.sIdentity == user.sIdentity);
                        if (compareOriginal == null)
                        {
                            m_Log.Error("User " + user.sIdentity +" not in original list!");
                        }
                        else if (user.CompareTo(compareOriginal) != 0)
                            ModifiedUser.Add(user);
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Error in User GetModifiedUsers", ex);
            }
            return ModifiedUser;
        }

        #region IsPolicySet
        public bool HasClientPolicyChanged(LyncUser user2Check)
        {
            // user2Check must have an original with the same sIdentity. The names are compared
            // through sClientPolicy, so "Global" and no policy count as equal.
            LyncUser originalUser = m_LyncUserOriginal.Find(x => x.sIdentity == user2Check.sIdentity);
            if (user2Check.sClientPolicy != originalUser.sClientPolicy)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Event
        public delegate void UserChangeHandler(object sender);

        public event UserChangeHandler UserChange;

        protected virtual void OnUserChange()
        {
            if (UserChange != null)
            {
                // While a load is running the event is dropped, not queued; CloneFromOriginal
                // raises it once after clearing the flag.
                if (bLoadInProgress == false)
                    UserChange(this);
            }
        } 
        #endregion
    }
}
