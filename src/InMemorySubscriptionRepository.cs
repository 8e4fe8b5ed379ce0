/*
 * Keeps subscriptions in a list guarded by a reader-writer lock and offers the same repository
 * operations as the SQLite store, without persistence. Reads run under the read lock and changes
 * under the write lock, through two helpers that release the lock in a finally block. Multi-result
 * queries return a new list built by List.FindAll, so callers can enumerate it after the lock is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    public class InMemorySubscriptionRepository : ISubscriptionRepository, IDisposable
    {
        private readonly ReaderWriterLockSlim _lock;
        private readonly List<FcmSubscription> _subscriptions;

        public InMemorySubscriptionRepository()
        {
            _lock = new ReaderWriterLockSlim();
            _subscriptions = new List<FcmSubscription>();
        }

        public int Count
        {
            get
            {
                int result = 0;
                InReaderLock(() => result = _subscriptions.Count);
                return result;
            }
        }

        /// <summary>
        /// No duplicate check is made: adding the same id twice keeps both entries.
        /// </summary>
        public void Add(FcmSubscription subscription)
        {
            InWriterLock(() => _subscriptions.Add(subscription));
        }

        public bool RemoveById(Guid id)
        {
            // Removes every entry with that id, duplicates included, and returns true when at
            // least one entry went.
            return RemoveAll(s => id.Equals(s.Id)) > 0;
        }

        private int RemoveAll(Predicate<FcmSubscription> match)
        {
            int result = 0;
            InWriterLock(() => result = _subscriptions.RemoveAll(match));
            return result;
        }

        public FcmSubscription FindById(Guid id)
        {
            FcmSubscription result = null;
            InReaderLock(() => result = _subscriptions.Find(s => s.Id == id));
            return result;
        }

        public IEnumerable<FcmSubscription> FindAllWithEvent(string evnt)
        {
            return FindAll(
                s => s.Events.Contains(evnt, StringComparer.InvariantCultureIgnoreCase)
            );
        }

        public IEnumerable<FcmSubscription> FindAllWithToken(string deviceToken)
        {
            // Tokens match by ordinal, case-sensitive equality.
            return FindAll(s => s.DeviceToken.Equals(deviceToken));
        }

        public IEnumerable<FcmSubscription> FindAll(Predicate<FcmSubscription> match)
        {
            IEnumerable<FcmSubscription> results = null;
            InReaderLock(() => results = _subscriptions.FindAll(match));
            return results;
        }

        /// <summary>
        /// Returns whether a subscription with the same id was present. Only then is it replaced, and
        /// the replacement is placed at the end of the list.
        /// </summary>
        public bool Update(FcmSubscription subscription)
        {
            bool result = false;
            InWriterLock(() =>
            {
                // Find returns the first match only, so where ids are duplicated just that entry
                // is replaced.
                FcmSubscription old = _subscriptions.Find(s => s.Id == subscription.Id);
                result = old != null;
                if (result)
                {
                    _subscriptions.Remove(old);
                    _subscriptions.Add(subscription);
                }
            });
            return result;
        }


        #region Helpers

        /// <summary>
        /// The lock is built with the default no-recursion policy, so an action must not call
        /// another locking member of this class.
        /// </summary>
        private void InReaderLock(Action a)
        {
            _lock.EnterReadLock();
            try
            {
                a.Invoke();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        private void InWriterLock(Action a)
        {
            _lock.EnterWriteLock();
            try
            {
                a.Invoke();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        #endregion

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Once the lock is disposed, any later call into this repository throws
        /// ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _lock.Dispose();
            }
        }
        
        #endregion
    }
}
