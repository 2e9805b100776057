/*
 * Keeps one shared, editable list of Lync policies next to an untouched "original" list and an
 * original default policy, so the UI can edit copies and then ask what differs. CloneFromOriginal
 * fills the list and DefaultLyncPolicy with clones of the originals. HasChanged, GetNewPolicies
 * and GetChangedPolicies then compare the edited copies with the originals by sName. Changes to
 * the list, the originals, the default policy or a cloned policy's properties all funnel into the
 * PoliciesChange event. bLoadInProgress keeps that event quiet while a reload runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using NLog;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    public class LyncPolicyCollection: ObservableCollection<LyncPolicy>
    {
        /// <summary>
        /// Static, so one logger is shared by the singleton and any other code in this class.
        /// </summary>
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Volatile so the unlocked null check in Instance sees a fully built instance published by
        /// another thread.
        /// </summary>
        private static volatile LyncPolicyCollection _Instance;
        /// <summary>
        /// Guards both the singleton creation and the whole rebuild in CloneFromOriginal, so those
        /// two never overlap.
        /// </summary>
        private static object m_SyncRoot = new Object();
        /// <summary>
        /// Baseline for change detection: the listed policies are clones of these, and comparisons
        /// match entries by sName.
        /// </summary>
        private List<LyncPolicy> m_LyncPolicyOriginal = new List<LyncPolicy> ();
        public List<LyncPolicy> LyncPolicyOriginal
        {
            get
            {
                return m_LyncPolicyOriginal;
            }

            set
            {
                m_LyncPolicyOriginal = value;
                // Replacing the baseline can change what HasChanged reports, so listeners are told
                // even though the list itself is unchanged.
                OnPoliciesChange();
            }
        }

        public delegate void PoliciesChangeHandler(object sender);
        public event PoliciesChangeHandler PoliciesChange;

        /// <summary>
        /// While true, OnPoliciesChange raises nothing and HasChanged and HasDefaultPolicyChanged
        /// return false, so a reload in progress looks unchanged.
        /// </summary>
        public bool bLoadInProgress = false;

        //User RegistrarPool Policy
        private LyncPolicy m_DefaultLyncPolicyOriginal;
        public LyncPolicy DefaultLyncPolicyOriginal
        {
            get
            {
                return m_DefaultLyncPolicyOriginal;
            }

            set
            {
                m_DefaultLyncPolicyOriginal = value;
                OnPoliciesChange();
            }
        }

        private LyncPolicy m_DefaultLyncPolicy;
        public LyncPolicy DefaultLyncPolicy
        {
            get
            {
                return m_DefaultLyncPolicy;
            }

            set
            {
                m_DefaultLyncPolicy = value;
                OnPoliciesChange();
            }
        }

        /// <summary>
        /// A null name and the name "Global" both give the editable default policy. Any other name
        /// gives the first listed policy with that sName, or null if none matches.
        /// </summary>
        public LyncPolicy GetPolicyByName(string sPolicyName)
        {
            if (sPolicyName == null) {
                return m_DefaultLyncPolicy;
            } else if(sPolicyName == "Global") {
                return m_DefaultLyncPolicy;
            } else
            return this.Where(z => z.sName == sPolicyName).FirstOrDefault();
        }
        
        /// <summary>
        /// The default policy's name gives false before the list is searched. Any other name is
        /// compared exactly against each listed sName. A name found only among the originals is not
        /// counted.
        /// </summary>
        public bool NameAlreadyExists(string sName)
        {
            Boolean result = false;

            if (sName == DefaultLyncPolicy.sName)
            {
                return result;
            }
            foreach (LyncPolicy mitem in this)
            {
                if (mitem.sName == sName)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        public static LyncPolicyCollection Instance
        {
            get
            {
                // The first check avoids taking the lock once the instance exists. The second
                // check inside the lock stops two threads that both saw null from each creating an
                // instance.
                if(_Instance == null)
                {
                    lock (m_SyncRoot)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new LyncPolicyCollection();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Private so Instance is the only way to get a collection.
        /// </summary>
        private LyncPolicyCollection()
        {
            m_Log.Trace("LyncPolicyCollection ENTER");            
            // Every Add, Remove or Clear on the list is forwarded to PoliciesChange through this
            // handler.
            this.CollectionChanged += this.LyncPolicyCollection_CollectionChanged;
        }


        private void LyncPolicyCollection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPoliciesChange();
        }

        /// <summary>
        /// True when a listed policy has no original with the same name or differs from it, an
        /// original is no longer listed, or the default policy differs. Always false while a load
        /// is running.
        /// </summary>
        public bool HasChanged()
        {
            m_Log.Trace("Enter HasChanged");
            Boolean isChanged = false;
            m_Log.Trace("m_LyncPolicyOriginal Count" + m_LyncPolicyOriginal.Count);
            m_Log.Trace("bLoadInProgress" + bLoadInProgress.ToString());
            if (bLoadInProgress == false)
            {
                foreach (LyncPolicy policy in this)
                {
                    // Originals are found by sName, so a renamed policy counts as a missing
                    // original.
                    LyncPolicy orgPolicy = m_LyncPolicyOriginal.Find(x => x.sName == policy.sName);
                    if (orgPolicy == null)
                    {
                        isChanged = true;
                        break;
                    }
                    if (policy.CompareTo(orgPolicy) != 0)
                    {
                        isChanged = true;
                        break;
                    }
                }
                // Every listed policy has its original, so fewer listed than original means one
                // was removed.
                if (!isChanged && Count != m_LyncPolicyOriginal.Count)
                {
                    isChanged = true;
                }

                if(!isChanged)
                {
                    isChanged = HasDefaultPolicyChanged();
                }
            }

            return isChanged;
        }

        /// <summary>
        /// Returns false during a load or when either default policy is null. Otherwise the result
        /// depends only on CompareTo between the original and the edited default.
        /// </summary>
        public bool HasDefaultPolicyChanged()
        {
            if (bLoadInProgress == true)
            {
                return false;
            }
            if (this.DefaultLyncPolicyOriginal == null)
                m_Log.Trace("DefaultLyncPolicyOriginal is null!!!");
            if (this.DefaultLyncPolicy == null)
                m_Log.Trace("DefaultLyncPolicy is null!!!");
            if (this.DefaultLyncPolicyOriginal == null || this.DefaultLyncPolicy == null )
            {
                return false;
            }
            
            if (DefaultLyncPolicyOriginal.CompareTo(DefaultLyncPolicy) != 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void CloneFromOriginal()
        {
            m_Log.Trace("CloneFromOriginal ENTER");
            // A rebuild already running is left alone instead of being started again.
            if (bLoadInProgress == true) return;
            

            try
            {
                lock (m_SyncRoot)
                {
                    // Without an original default there is nothing to reset to, so the list stays
                    // as it is.
                    if (DefaultLyncPolicyOriginal == null) return;
                    // Set before any change so the Clear, the Adds and the default assignment
                    // below raise no PoliciesChange one by one.
                    bLoadInProgress = true;
                    DefaultLyncPolicy = (LyncPolicy)this.DefaultLyncPolicyOriginal.Clone();
                    // Handlers are removed before Clear so the dropped policies no longer raise
                    // PoliciesChange.
                    foreach (LyncPolicy xitem in this)
                    {
                        xitem.PropertyChanged -= policy4Add_PropertyChanged;
                    }
                    this.Clear();
                    foreach (LyncPolicy item in m_LyncPolicyOriginal)
                    {
                        // Clones are listed, so edits through the UI never touch the originals
                        // that HasChanged compares against.
                        LyncPolicy NewPolicy = (LyncPolicy)item.Clone();
                        this.Add(NewPolicy);
                        // Edits to a cloned policy's properties raise PoliciesChange through
                        // policy4Add_PropertyChanged.
                        NewPolicy.PropertyChanged += new PropertyChangedEventHandler(policy4Add_PropertyChanged);
                    }
                    bLoadInProgress = false;
                    // Called after the flag is cleared, so listeners get one notification for the
                    // whole rebuild.
                    OnPoliciesChange();
                }
            }
            catch (System.Exception e)
            {
                m_Log.Error("Error in Policy Cloning", e);
            }                   
            m_Log.Trace("CloneFromOriginal EXIT");
        }

        /// <summary>
        /// Discards all edits by rebuilding the list and the default from the originals.
        /// </summary>
        public void Reset()
        {
            CloneFromOriginal();
        }

        /// <summary>
        /// A listed policy is new when no original has its sName. If an exception is thrown, it is
        /// logged and the policies found before it are still returned.
        /// </summary>
        public List<LyncPolicy> GetNewPolicies()
        {
            List<LyncPolicy> lNewPolicies = new List<LyncPolicy>();
            try
            {
                foreach (LyncPolicy pol4Lync in this)
                {
                    string polName = pol4Lync.sName;
                    LyncPolicy orgPol = m_LyncPolicyOriginal.Where(z => z.sName == polName).FirstOrDefault();
                    if (orgPol == null)
                    {
                        m_Log.Trace("New Policy: " + polName + " " + pol4Lync.sAddressBookAvailability + " Selected:" + pol4Lync.bIsEnabled.ToString());
                            lNewPolicies.Add(pol4Lync);
                    }
                }

            }
            catch (System.Exception e)
            {
                m_Log.Error("Error", e);
            }
            m_Log.Trace("New Policys Found Count:" + lNewPolicies.Count.ToString());
            
            return lNewPolicies;
        }

        /// <summary>
        /// Walks the originals and pairs each one with the listed policy of the same sName. It
        /// returns the listed policy whenever CompareTo reports a difference. New policies do not
        /// appear here, because only originals are walked.
        /// </summary>
        public List<LyncPolicy> GetChangedPolicies()
        {
            var retVal = new List<LyncPolicy>();
            foreach (LyncPolicy item in this.m_LyncPolicyOriginal)
            {
                LyncPolicy pol4Compare = this.ToList().Find(x => x.sName == item.sName);
                if (item.CompareTo(pol4Compare) != 0)
                {
                    retVal.Add(pol4Compare);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Sets bIsEnabled to bABWQActiv on each listed policy that SelectedItems contains.
        /// Policies that already hold that value are not written.
        /// </summary>
        public void ChangeAddressBookAvailability(List<LyncPolicy> SelectedItems, Boolean bABWQActiv)
        {           

            foreach (LyncPolicy item in this)
            {
                if (SelectedItems.Contains(item))
                {
                    if (item.bIsEnabled != bABWQActiv) {
                        item.bIsEnabled = bABWQActiv;
                    }
                    
                }
                
            }

        }

        /// <summary>
        /// Returns null without adding when GetPolicyByName already finds the name, which includes
        /// null and "Global". Otherwise the new policy starts with its second argument true. Its
        /// third argument is "WebSearchOnly" when bABWQActiv is true, else
        /// "WebSearchAndFileDownload".
        /// </summary>
        public LyncPolicy AddPolicy(String sPolicyName, Boolean bABWQActiv)
        {
            if (GetPolicyByName(sPolicyName) != null)
            {
                return null;
            }
            else
            {
                LyncPolicy newLyncPolicy;
                if (bABWQActiv == true)
                {
                    newLyncPolicy = new LyncPolicy(sPolicyName, true, "WebSearchOnly");
                }
                else
                {
                    newLyncPolicy = new LyncPolicy(sPolicyName, true, "WebSearchAndFileDownload");                    
                }
                this.Add(newLyncPolicy);

                OnPoliciesChange();
                return newLyncPolicy;
            }            
        }

        #region private Methods
        /// <summary>
        /// The single place PoliciesChange is raised. Nothing is raised without subscribers or
        /// while bLoadInProgress is true.
        /// </summary>
        protected virtual void OnPoliciesChange()
        {
            if (PoliciesChange != null)
            {
                if (bLoadInProgress == false)
                {
                    PoliciesChange(this);
                }
            }

        }
        #endregion
        #region event handlers
        private void policy4Add_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPoliciesChange();
        }
        #endregion

    }
}
