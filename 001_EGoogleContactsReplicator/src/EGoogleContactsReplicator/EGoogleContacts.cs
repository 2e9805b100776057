/*
 * Loads Google contacts through a ContactsRequest and lets callers walk them one at a time as
 * EGoogleContact wrappers. GetGoogleContacts(parameters) must run first: it builds the request
 * from EStatics settings, fetches the first page into _contactFeed and refills the shared photo
 * cache. GetFirst and GetNext then step _iCurrentIndex through that page. Once the index reaches
 * the page size, they follow the feed's NextChunk link to replace _contactFeed with the next page
 * and cache its photos too.
 */
using EICOMContactLib;
using Google.Contacts;
using Google.GData.Client;
using System;
using System.Collections;
using System.Linq;

namespace EGoogleContactsReplicator
{
    class EGoogleContacts : IECOMContacts, IEnumerable
    {
        private ContactsRequest _contactsRequest;
        /// <summary>
        /// Holds only the page that is currently loaded; GetNextPage overwrites it, so earlier
        /// pages can no longer be reached.
        /// </summary>
        private Feed<Contact> _contactFeed;
        /// <summary>
        /// Position within the current page of the next contact GetNext will return; it is reset to
        /// 0 on each new page.
        /// </summary>
        private int _iCurrentIndex;

        #region Construction

        public EGoogleContacts()
        {
            _iCurrentIndex = 0;
        }

        #endregion

        #region IECOMContacts Member

        /// <summary>
        /// TotalResults is the server-reported total across all pages, so Count can exceed the
        /// number of entries the indexer can reach on one page.
        /// </summary>
        public int Count
        {
            get 
            {
                if (this._contactFeed != null)
                {
                    return this._contactFeed.TotalResults;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Yields the raw Contact entries of the current page only, not EGoogleContact wrappers,
        /// and returns null before any load.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (this._contactFeed != null)
            {
                return this._contactFeed.Entries.GetEnumerator();
            }

            return null;
        }

        /// <summary>
        /// Index is a position inside the current page. An index past the loaded page gives null.
        /// </summary>
        public Object this[int Index]
        {
            get 
            {
                if (this._contactFeed != null)
                {
                    if (_contactFeed.Entries.Count() > Index)
                    {
                        return new EGoogleContact(_contactFeed.Entries.ElementAt(Index));
                    }
                }

                return null; 
            }
        }

        #endregion

        internal EGoogleReplicatorResult GetGoogleContacts(OAuth2Parameters parameters)
        {
            RequestSettings requestSettings = new RequestSettings("Google", parameters);

            this._contactsRequest = new ContactsRequest(requestSettings);
            _contactsRequest.Settings.PageSize = EStatics.requestSettingsPageSize;
            _contactsRequest.Settings.Maximum  = EStatics.requestSettingsMaximum;
            _contactsRequest.Settings.AutoPaging = EStatics.requestSettingsAutoPaging;

            // The lock on this instance serialises loads, so two calls do not interleave their
            // writes to _contactFeed and the image cache. The measurement scope times the fetch.
            lock (this)
            {
                using (var mst = new EMeasureExecutionTime("GetGoogleContacts"))
                {
                    return GetGoogleContacts();
                }
            }
        }

        private void GoogleImagesToCache(ContactsRequest contactsRequest, Feed<Contact> contactFeed) 
        {
            var listPhotos = contactFeed.Entries.Where(x => x != null && !string.IsNullOrEmpty(x.PhotoEtag)).Select(x => new Tuple<string, Uri>(x.PhotoEtag, x.PhotoUri)).ToList();
            EGoogleContactsImages.Cache.GetGoogleImages(contactsRequest, listPhotos);
        }

        private EGoogleReplicatorResult GetGoogleContacts() 
        {
            // On success the image cache is cleared before it is refilled, so photos from a
            // previous load are dropped. A null feed leaves the cache unchanged and reports
            // eFailed.
            this._contactFeed = null;
            this._contactFeed = this._contactsRequest.GetContacts();
            if (this._contactFeed != null)
            {
                EGoogleContactsImages.Cache.Clear();
                GoogleImagesToCache(_contactsRequest, _contactFeed);
                return EGoogleReplicatorResult.eSuccess;
            }
            else
            {
                return EGoogleReplicatorResult.eFailed;
            }
        }

        private bool GetNextPage()
        {
            // A null NextChunk marks the last page. Each new page's photos are added without
            // clearing the cache, so the cache grows across the walk.
            if (this._contactFeed.AtomFeed.NextChunk != null)
            {
                Uri feedUri = new Uri(this._contactFeed.AtomFeed.NextChunk);
                using (var responseStream = this._contactsRequest.Service.Query(feedUri))
                {
                    if (responseStream != null)
                    {
                        this._contactFeed = this._contactsRequest.Parse<Contact>(responseStream, feedUri);
                        if (this._contactFeed != null)
                        {
                            GoogleImagesToCache(_contactsRequest, _contactFeed);
                            _iCurrentIndex = 0;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Restarts at the top of the page currently loaded and does not refetch the first page.
        /// </summary>
        public IECOMContact GetFirst()
        {
            this._iCurrentIndex = 0;

            return GetNext();
        }

        public IECOMContact GetNext()
        {
            // Ends the walk past the last contact overall. With TotalResults 25, PageSize 10 and
            // StartIndex 21, index 4 gives 25 and still returns an entry, while index 5 gives 26
            // and returns null.
            if (this._iCurrentIndex + _contactFeed.StartIndex > _contactFeed.TotalResults)
            {
                return null;
            }

            // Reaching PageSize means the current page is used up; if no further page can be
            // fetched, the walk ends with null.
            if (this._iCurrentIndex >= _contactFeed.PageSize)
            {
                if (GetNextPage())
                {
                    _iCurrentIndex = 0;
                }
                else
                {
                    return null;
                }
            }

            // The indexer returns null for an index beyond the loaded entries, and that null
            // passes through the cast and ends the walk.
            EGoogleContact cnt = (EGoogleContact)this[_iCurrentIndex];
            _iCurrentIndex++;

            return cnt;
        }
    }
}
