/*
 * Keeps one process-wide dictionary that maps a photo ETag to downloaded image bytes;
 * EGoogleContacts fills it and EGoogleContact reads it. Images are fetched one after another
 * through the contacts service and stored under their ETag.
 */
using Google.Contacts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EGoogleContactsReplicator
{
    class EGoogleContactsImages : Dictionary<string, byte[]>
    {
        private static EGoogleContactsImages instance = null;

        private EGoogleContactsImages()
        {
        }

        /// <summary>
        /// The instance is created on first access and reused after that, so Clear on it empties
        /// the cache for every reader.
        /// </summary>
        public static EGoogleContactsImages Cache
        {
            get
            {
                if (instance == null)
                {
                    instance = new EGoogleContactsImages();
                }

                return instance;
            }
        }

        internal void GetGoogleImages(ContactsRequest req, List<Tuple<string, Uri>> photos, bool bInit = false)
        {
            foreach (var photo in photos) 
            {
                // Result blocks until each download's task finishes, so images are fetched one at
                // a time. A repeated ETag overwrites the earlier entry with the later download.
                this[photo.Item1] = Task.Factory.StartNew(() => { return GetGoogleImage(req, photo.Item2); }).Result;
            }
        }

        internal byte[] GetGoogleImage(ContactsRequest req, Uri uriPhoto)
        {
            try
            {
                using (var stream = req.Service.Query(uriPhoto))
                {
                    using (var ms = new MemoryStream(4096))
                    {
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return null;
        }
    }
}
