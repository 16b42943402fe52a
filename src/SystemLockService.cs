using System;
using System.Threading;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// A single system-wide lock held by one key at a time; Lock returns the disposable token only
    /// to the first claimant.
    /// </summary>
    public class SystemLockService : ISystemLockService, IUnlock
    {
        private readonly object privateLock = new object();

        private LockKey currentLockKey;


        public SystemLockService()
        {
        }

        public void Initialize()
        {
        }

        public IDisposable Lock(object key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            
            // Stays null when the caller already holds the lock, so a repeat claim returns null
            // and gives no second token to dispose.
            LockKey lockObject = null;

            //need to lock on private object to avoid locking ourselves out because we're held inside
            //the lock statement when someone is trying to unlock. 
            //i.e claim lock A, release lock A, claim lock B, if someone had subscribed to IsLockedChanged,
            //they could be holding a lock on 'this' causing a deadlock
            lock (privateLock)
            {
                // Passing back a LockKey token counts as a re-entrant claim by its holder; a token
                // whose key no longer matches the current holder throws.
                if (key is LockKey)
                {
                    if (currentLockKey != null && ((LockKey)key).Key.Equals(currentLockKey.Key))
                    {
                         lockObject = null;
                    }
                    else
                    {
                        throw new LockedException();
                    }
                }
                else
                {
                    if (currentLockKey == null)
                    {
                        currentLockKey = new LockKey(this, key);
                        lockObject = currentLockKey;
                    }
                    else if (currentLockKey.Key.Equals(key))
                    {
                        lockObject = null;
                    }
                    else
                    {
                        throw new LockedException();
                    }
                }

                
            }

            // The change event is raised outside privateLock so subscribers can call back into
            // this service without deadlocking, and only when a new holder was set.
            if (lockObject != null)
            {
                OnIsLockedChanged();
            }

            return lockObject;
        }

        public bool IsLocked
        {
            get
            {
                //need to lock on private object to avoid locking ourselves out because we're held inside
                //the lock statement when someone is trying to unlock. 
                //i.e claim lock A, release lock A, claim lock B, if someone had subscribed to IsLockedChanged,
                //they could be holding a lock on 'this' causing a deadlock
                lock (privateLock)
                {
                    if (currentLockKey == null)
                    {
                        return false;
                    }
                    return true;
                }
            }
        }

        public event EventHandler IsLockedChanged;

        public bool IsLockedBy(object key)
        {
            return ((currentLockKey != null) && currentLockKey.Key.Equals(key));
        }

        private void OnIsLockedChanged()
        {
            IsLockedChanged.InvokeWithExceptionLogging(this);
        }
        
        public void Unlock(object key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            bool changed = false;

            //need to lock on private object to avoid locking ourselves out because we're held inside
            //the lock statement when someone is trying to unlock. 
            //i.e claim lock A, release lock A, claim lock B, if someone had subscribed to IsLockedChanged,
            //they could be holding a lock on 'this' causing a deadlock
            lock (privateLock)
            {
                // Only the holder can release; any other key is ignored without an error.
                if (currentLockKey != null && currentLockKey.Key.Equals(key))
                {
                    currentLockKey = null;
                    changed = true;
                }
            }

            if (changed)
            {
                OnIsLockedChanged();
            }
        }

        /// <summary>
        /// Passes when nobody holds the lock or the given key does.
        /// </summary>
        protected void ThrowIfNotLockedBy(object key)
        {
            if (IsLocked && !IsLockedBy(key))
            {
                throw new LockedException();
            }
        }
    }
}
