/*
 * Models one user for a bindable view: identity strings, a client policy and a selection flag. The
 * icon, tooltip, policy name and enabled flag are recomputed from the policy on every read.
 * Setting ClientPolicy raises change notifications for each of these, and RefreshClientPolicy
 * raises some of them again without a new value. CompareTo and Clone let the owning collection
 * keep a baseline copy of each user and detect edits against it.
 */
using System;
using System.Windows.Media;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    using Common;

    [Serializable, System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true), System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class LyncUser : ModelBase, IComparable, ICloneable
    {
        #region Logger
        /// <summary>
        /// One static logger serves every instance; only CompareTo and Clone write to it.
        /// </summary>
        private static NLog.Logger m_Log = NLog.LogManager.GetCurrentClassLogger();
        #endregion


        public string sIdentity { get; set; }
        public string sDisplayName { get; set; }

        /// <summary>
        /// Internal backing field: code that writes it directly, as
        /// LyncUsersCollection.ChangePolicy(List, ...) does, skips every notification the setter
        /// raises.
        /// </summary>
        internal LyncPolicy m_ClientPolicy;
        public LyncPolicy ClientPolicy
        {
            get
            {
                return m_ClientPolicy;
            }
            set
            {
                m_ClientPolicy = value;
                // The icon, the enabled flag, the tooltip and the policy and its name all depend on
                // this value, so all are announced together.
                RaisePropertyChanged(() => ImgSource);
                RaisePropertyChanged(() => ClientPolicy);
                RaisePropertyChanged(() => bIsEnabled);
                RaisePropertyChanged(() => sToolTip);
                RaisePropertyChanged(() => sClientPolicy);
            }
        }

        public ImageSource ImgSource
        {
            get
            {
                // The icon follows bIsEnabled, so a user without a policy gets the inactive icon.
                if (bIsEnabled)
                    return doGetImageSourceFromResource("activeUser.png");
                else
                    return doGetImageSourceFromResource("inactiveUser.png");
            }
        }
        internal static ImageSource doGetImageSourceFromResource(string psResourceName)
        {
            // Builds a WPF pack URI to an image embedded in the SearchInterceptorAdmin assembly;
            // the 'as' cast yields null if the converted object is not an ImageSource.
            string sImageURI = "pack://application:,,,/SearchInterceptorAdmin;" + "component/Resources/" + psResourceName;
            return new ImageSourceConverter().ConvertFromString(sImageURI) as ImageSource;
        }

        /// <summary>
        /// Returns null both when there is no policy and for the policy named "Global", so
        /// CompareTo and HasClientPolicyChanged treat these two cases as equal; a policy named
        /// "Sales" returns "Sales".
        /// </summary>
        public string sClientPolicy
        {
            get
            {
                if (ClientPolicy == null)
                    return null;
                if (ClientPolicy.sName == "Global")
                    return null;
                else
                    return m_ClientPolicy.sName;
            }
        }

        public string sSamAccountName
        {
            get;
            set;
        }
        public string sToolTip
        {
            get
            {
                // The resource key is chosen by bIsEnabled, so a user without a policy shows the
                // inactive text.
                if (bIsEnabled)
                    return ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "LyncUserToolTipActiv");
                else
                    return ResourceServices.GetResourceText(System.Windows.Application.Current.Resources, "LyncUserToolTipInActiv");
            }
        }

        public bool bIsEnabled
        {
            get
            {
                // With no policy the user counts as disabled; otherwise the policy's own flag
                // decides.
                if (ClientPolicy == null)
                    return false;
                else
                    return ClientPolicy.bIsEnabled;
            }
        }

        private bool m_bIsSelected;
        public bool bIsSelected
        {
            get { return m_bIsSelected; }
            set
            {
                m_bIsSelected = value;
                RaisePropertyChanged(() => bIsSelected);
            }
        }

        /// <summary>
        /// Use this when the assigned policy object changed internally; unlike the setter, it does
        /// not re-raise sToolTip or sClientPolicy.
        /// </summary>
        public void RefreshClientPolicy()
        {
            RaisePropertyChanged(() => ImgSource);
            RaisePropertyChanged(() => ClientPolicy);
            RaisePropertyChanged(() => bIsEnabled);
        }

        #region IComparable Members

        /// <summary>
        /// Returns a count of differences, not a sort order: 0 means equal and any other value
        /// means changed. Callers only test the result against 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            int iSum = 0;

            try
            {
                // A null argument returns -1, which callers read as "changed".
                if (obj == null)
                    return -1;

                if (obj is LyncUser)
                {
                    LyncUser usrCompare2This = (LyncUser)obj;

                    // Math.Abs stops differences from cancelling out; for example, display names
                    // that compare as -1 and a selection mismatch give a sum of 2.
                    iSum += Math.Abs(this.sIdentity.CompareTo(usrCompare2This.sIdentity));
                    iSum += Math.Abs(this.sDisplayName.CompareTo(usrCompare2This.sDisplayName));
                    iSum += Math.Abs(this.sSamAccountName.CompareTo(usrCompare2This.sSamAccountName));

                    // The policy is compared by name through sClientPolicy, so "Global" on one
                    // side and no policy on the other count as the same.
                    if (this.sClientPolicy != null && usrCompare2This.sClientPolicy != null)
                    {
                        if (this.sClientPolicy != usrCompare2This.sClientPolicy)
                            iSum++;
                    }
                    else
                    {
                        if (this.sClientPolicy == null && usrCompare2This.sClientPolicy != null)
                            iSum++;
                        if (this.sClientPolicy != null && usrCompare2This.sClientPolicy == null)
                            iSum++;
                    }

                    // Selection counts too, so a user who is only selected reads as modified.
                    if (this.m_bIsSelected != usrCompare2This.m_bIsSelected)
                        iSum++;
                    return iSum;
                }
            }
            catch (Exception exp)
            {
                m_Log.Error("Error", exp);
                // Any exception, such as a null string on this side, is logged and returns -1,
                // which callers read as "changed".
                return -1;
            }
            // Reached only when obj is not null and not a LyncUser.
            throw new ArgumentException("object is not a LyncUser");
        }

        #endregion

        #region ICloneable Members

        public Object Clone()
        {
            try
            {
                // The copy is filled through the public setters, so it raises notifications, but
                // nothing is listening to the new object yet.
                LyncUser ClonedUser = new LyncUser();
                ClonedUser.bIsSelected = this.bIsSelected;
                ClonedUser.ClientPolicy = this.ClientPolicy;
                ClonedUser.sDisplayName = this.sDisplayName;
                ClonedUser.sIdentity = this.sIdentity;
                ClonedUser.sSamAccountName = this.sSamAccountName;
                return ClonedUser;
            }
            catch (Exception exp)
            {
                m_Log.Error("Error in Clone User ", exp);
                return null;
            }
        }
        #endregion
    }
}
