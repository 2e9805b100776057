/*
 * Decides whether the current Windows user holds a set of rights on a folder. It reads the
 * folder's access rules, including inherited ones, and pools the allow and deny rights of every
 * rule whose SID is the user's own or one of the user's groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    public static class FileSystemEffectiveRights
    {
        /// <summary>
        /// True when the access rules of folder sPath allow the current user (directly or through a
        /// group) all of rights, and none of them is denied.
        /// </summary>
        public static bool HasRights(string sPath, FileSystemRights rights)
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                List<IdentityReference> sids = new List<IdentityReference>(identity.Groups);
                sids.Add(identity.User);
                FileSystemRights allowed = 0;
                FileSystemRights denied = 0;
                // Rules are requested as SecurityIdentifier so that they compare equal to the SIDs
                // taken from the token's user and groups.
                foreach (FileSystemAccessRule rule in new DirectoryInfo(sPath).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if (sids.Contains(rule.IdentityReference))
                    {
                        if (rule.AccessControlType == AccessControlType.Deny)
                            denied |= rule.FileSystemRights;
                        else
                            allowed |= rule.FileSystemRights;
                    }
                }
                // A deny always beats an allow: with Read|Write allowed and Write denied, asking
                // for Write gives false while asking for Read gives true.
                return (allowed & ~denied & rights) == rights;
            }
            catch (UnauthorizedAccessException)
            {
                // A folder whose rules can't be read counts as lacking the rights.
                return false;
            }
        }
    }
}
