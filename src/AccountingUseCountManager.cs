/*
 * Counts how many tasks of one application key run in this AppDomain and holds a tsxUseCounter for
 * that key only from the first task to the last. AccountingUseCountManager keeps a static table of
 * UseCountEntry objects keyed by the application abbreviation. Each call is forwarded, under a
 * lock on that table, to the entry for the manager's key. Each entry guards its tsxUseCounter work
 * with a named mutex, so the table lock is always taken before the mutex.
 * AccountingUseCountManagerFactory hands out a manager when the counter says use counting applies,
 * and otherwise a PassThruUseCounter that lets every task run.
 */
using System.Collections;
using System.Threading;

using Sage.Diagnostics;
using Sage.GoldInterop;
using Sage.UI.AppShell;

namespace Sage.ApplicationServices.UI.Desktop
{
    /// <summary>
    /// Per-key state: _taskCount counts outstanding successful Increments, and _useCounter is
    /// created when that count leaves zero and disposed when it returns to zero.
    /// </summary>
    class UseCountEntry
    {
        private static readonly string MTX_STR   = "_TS_USE_COUNT_MTX_";

        private static Mutex _useMtx;

        static UseCountEntry()
        {
            // The mutex is named, so it is shared with any other process that opens the same name.
            // It is created unowned, so the first Lock is what takes it.
            _useMtx = new System.Threading.Mutex(false, MTX_STR);
        }

        private UseCountEntry()
        {
        }


        public UseCountEntry(string key)
        {
            _key = key;
        }

        /// <summary>
        /// Only a call made while the count is zero creates the counter, and it succeeds only when
        /// the counter reports StatusNotActive. On failure the count stays at zero, so the next
        /// call probes again. Calls made while the count is above zero just add one and always
        /// return true.
        /// </summary>
        public bool Increment()
        {
            bool bGood = true;

            if (_taskCount == 0)
            {
                Lock();

                _useCounter = new tsxUseCounter(_key);
                if ( _useCounter.UseStatus != tsxUseCounter.UseStatusEnum.StatusNotActive )
                {
                    bGood = false;
                }

                Unlock();
            }

            if (bGood)
            {
                _taskCount++;
            }

            return bGood;
        }

        /// <summary>
        /// Each call must pair with an earlier successful Increment. The counter is disposed inside
        /// the mutex only when this call brings the count back to zero.
        /// </summary>
        public void Decrement()
        {
            _taskCount--;

            if ( _taskCount == 0 )
            {
                Lock();

                _useCounter.Dispose();
                _useCounter = null;

                Unlock();
            }
        }

        //reporting only methods
        public int TaskCount
        {
            get 
            {
                return _taskCount;
            }
        }

        /// <summary>
        /// With no held counter, a temporary one is opened only to read CurrentUses and is then
        /// disposed. In that case a StatusNotActive reading is reduced by one, so CurrentUses 3
        /// reports 2. A held counter is read as it is.
        /// </summary>
        public int UseCount
        {
            get 
            {
                int useCount = 0;

                Lock();

                if ( _useCounter == null )
                {
                    tsxUseCounter useCounter = new tsxUseCounter(_key);

                    useCount = useCounter.CurrentUses;
                    if ( useCounter.UseStatus == tsxUseCounter.UseStatusEnum.StatusNotActive )
                    {
                        useCount--;
                    }

                    useCounter.Dispose();
                    useCounter = null;
                }
                else
                {
                    useCount = _useCounter.CurrentUses;
                }

                Unlock();

                return useCount;
            }

        }

        /// <summary>
        /// Same temporary-counter approach as UseCount, but MaxUses is returned without any
        /// adjustment.
        /// </summary>
        public int MaxCount
        {
            get 
            {
                int maxUsers = 0;

                Lock();
                
                if ( _useCounter == null )
                {
                    tsxUseCounter useCounter = new tsxUseCounter(_key);

                    maxUsers = useCounter.MaxUses;

                    useCounter.Dispose();
                    useCounter = null;
                }
                else
                {
                    maxUsers = _useCounter.MaxUses;
                }

                Unlock();

                return maxUsers;
            }
        }

        /// <summary>
        /// WaitOne waits with no timeout. Every Lock must be paired with Unlock on the same thread,
        /// because ReleaseMutex throws when the calling thread does not own the mutex.
        /// </summary>
        static private void Lock()
        {
            _useMtx.WaitOne();
        }

        static private void Unlock()
        {
            _useMtx.ReleaseMutex();
        }

        // member variables

        private string _key;
        private tsxUseCounter _useCounter;
        private int _taskCount;
    }


    [System.Runtime.InteropServices.ComVisible(false)]
    class AccountingUseCountManager: IUseCounter
    {
        /// <summary>
        /// The table is static, so all managers in this AppDomain with the same key share one
        /// UseCountEntry and its task count. Every access goes through lock(_uses).
        /// </summary>
        private static Hashtable _uses;

        static AccountingUseCountManager()
        {
            _uses = new Hashtable();
        }

        private AccountingUseCountManager()
        {
        }

        /// <summary>
        /// A null abbreviation leaves the manager inert: no entry is added, the counts return 0,
        /// Increment returns true and Decrement does nothing. A repeated key reuses the existing
        /// entry.
        /// </summary>
        public AccountingUseCountManager(string appAbbrev)
        {
            _key = appAbbrev;

            if (IsKeyValid())
            {
                lock (_uses)
                {
                    if (false == _uses.ContainsKey(Key))
                    {
                        _uses.Add(Key, new UseCountEntry(Key));
                    }
                }
            }
        }

        /// <summary>
        /// Asks a fresh tsxUseCounter rather than the shared entry. A null key gives false.
        /// </summary>
        public bool IsApplicable()
        {
            bool useCountApplicable = false;

            if (IsKeyValid())
            {
                tsxUseCounter useCounter = new tsxUseCounter(Key);

                useCountApplicable = useCounter.IsUseCountApplicable();

                useCounter.Dispose();
                useCounter = null;
            }

            return useCountApplicable;
        }

        /// <summary>
        /// A missing entry for a valid key is logged and thrown as NullReferenceException; the same
        /// lookup is used by the members below.
        /// </summary>
        public int MaxCount
        {
            get 
            {
                int maxUsers = 0;

                if (IsKeyValid())
                {
                    lock (_uses)
                    {
                        UseCountEntry entry = (UseCountEntry)_uses[Key];

                        if ( entry == null )
                        {
                            Thrower.LogAndThrow(new System.NullReferenceException("Use Count Entry cannot be found"));
                        }

                        maxUsers = entry.MaxCount;
                    }
                }

                return maxUsers;
            }
        }

        public int CurrentCount
        {
            get 
            {
                int currentCount = 0;

                if ( IsKeyValid() )
                {
                    lock (_uses)
                    {
                        UseCountEntry entry = (UseCountEntry)_uses[Key];

                        if ( entry == null )
                        {
                            Thrower.LogAndThrow(new System.NullReferenceException("Use Count Entry cannot be found"));
                        }

                        currentCount = entry.UseCount;
                    }
                }

                return currentCount;
            }
        }

        /// <summary>
        /// A null key returns true, so the task is allowed without counting.
        /// </summary>
        public bool Increment()
        {
            bool successful = true;

            if (IsKeyValid())
            {
                lock(_uses)
                {
                    UseCountEntry entry = (UseCountEntry)_uses[Key];

                    if ( entry == null )
                    {
                        Thrower.LogAndThrow(new System.NullReferenceException("Use Count Entry cannot be found"));
                    }

                    successful = entry.Increment();
                }
            }

            return successful;
        }

        public void Decrement()
        {
            if (IsKeyValid())
            {
                lock (_uses)
                {
                    UseCountEntry entry = (UseCountEntry)_uses[Key];

                    if (entry == null)
                    {
                        Thrower.LogAndThrow(new System.NullReferenceException("Decrement Operation:  Use Count Entry cannot be found"));
                    }

                    entry.Decrement();
                }
            }
        }

        bool IsKeyValid()
        {
            return (null != _key);
        }

        /// <summary>
        /// True while any task of this key has an outstanding Increment in this AppDomain.
        /// </summary>
        bool IsUseInThisAppDomain()
        {
            lock (_uses)
            {
                UseCountEntry entry = (UseCountEntry)_uses[Key];

                if (entry == null)
                {
                    Thrower.LogAndThrow(new System.NullReferenceException("Use Count Entry cannot be found"));
                }

                return (entry.TaskCount > 0);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException for a null key; the public members check IsKeyValid
        /// first so they never reach this throw.
        /// </summary>
        private string Key
        {
            get
            {
                if (!IsKeyValid())
                {
                    Thrower.LogAndThrow(new System.InvalidOperationException("Key is invalid."));
                }

                return _key;
            }
        }

        private string _key;
    }

    /// <summary>
    /// No-op counter: Increment always succeeds, IsApplicable is false and both counts are 0.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    class PassThruUseCounter : IUseCounter
	{
		#region IUseCounter Members

		public bool Increment()
		{
			return true;
		}

		public void Decrement()
		{
		}

		public bool IsApplicable()
		{
			return false;
		}

		public int MaxCount
		{
			get { return 0; }
		}

		public int CurrentCount
		{
			get { return 0; }
		}

		#endregion
	}

    
    public class AccountingUseCountManagerFactory : IUseCounterFactory
    {
        #region IUseCounterFactory Members

        /// <summary>
        /// The key must be a string or null, because any other type fails the cast. The manager is
        /// built before the check, so a non-null key gets a table entry even when a
        /// PassThruUseCounter is returned.
        /// </summary>
        IUseCounter IUseCounterFactory.Create(object key)
        {
            IUseCounter instance = new AccountingUseCountManager((string)key);
            if (!instance.IsApplicable())
            {
                instance = new PassThruUseCounter();
            }
            return instance;
        }

        /// <summary>
        /// Constructing the manager here also adds a table entry for a non-null key.
        /// </summary>
        bool IUseCounterFactory.IsApplicable(object key)
        {
            return new AccountingUseCountManager((string)key).IsApplicable();
        }

        #endregion

        /// <summary>
        /// The static helpers go through the explicit interface implementations on a new factory.
        /// </summary>
        public static IUseCounter Create(object key)
        {
            return ((IUseCounterFactory)new AccountingUseCountManagerFactory()).Create(key);
        }

        public static IUseCounter CreatePassThru()
        {
            return new PassThruUseCounter();
        }

        public static bool IsApplicable(object key)
        {
            return ((IUseCounterFactory)new AccountingUseCountManagerFactory()).IsApplicable(key);
        }
    }
}
