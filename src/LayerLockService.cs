/*
 * Hands out lock objects per layer Guid and per layer tile, each created on first access under a
 * service-wide lock. A LayerLock allows any number of shared permission grants or a single
 * exclusive grant, and every grant is returned as a LockKey whose Dispose or finalizer calls back
 * into Unlock with its own key. After each grant or release IsLocked is recomputed, and a
 * transition raises IsLockedChanged, which LayerLockService forwards as LockChanged. The wait
 * variants retry every 100 ms until a grant succeeds or the timeout is exceeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
	#region LayerLockService

	public class LayerLockService : ILayerLockService
	{
		public void ClearLocks()
		{
			lock (syncObject)
			{
				foreach (var l in locks.Values)
				{
					// Handlers are detached before clearing, so locks still held by callers stop
					// feeding LockChanged.
					l.IsLockedChanged -= new EventHandler<LockChangedEventArgs>(layerLock_IsLockedChanged);
				}
				locks.Clear();
			}
		}

		ILockCollection locks = new LockCollection();
		private readonly object syncObject = new object();

		/// <summary>
		/// Creates the lock on first access.
		/// </summary>
		public ILock this[Guid key]
		{
			get
			{
				lock (syncObject)
				{
					if (!locks.ContainsKey(key))
					{
						LayerLock newLock = new LayerLock(key);
						newLock.IsLockedChanged += new EventHandler<LockChangedEventArgs>(layerLock_IsLockedChanged);
						// The lock is cached, so every later access with this key returns the same
						// instance until ClearLocks.
						locks[key] = newLock;
					}
					return locks[key];
				}
			}
		}

		private void layerLock_IsLockedChanged(object sender, LockChangedEventArgs e)
		{
			if (LockChanged != null)
			{
				LockChanged(this, e);
			}
		}

		public event EventHandler<LockChangedEventArgs> LockChanged;
	}
	#endregion


	#region LayerTileLockService
	public class LayerTileLockService : ILayerTileLockService
	{
		public void ClearLocks()
		{
			lock (syncObject)
			{
				locks.Clear();
			}
		}

		/// <summary>
		/// Explicit interface implementation: it is reachable only through an ILayerTileLockService
		/// reference.
		/// </summary>
		ILock ILayerTileLockService.this[Guid layerId, Point tileXY]
		{
			get
			{
				lock (syncObject)
				{
					if (!locks.ContainsKey(layerId))
					{
						locks[layerId] = new Dictionary<Point, ILock>();
					}
					if (!locks[layerId].ContainsKey(tileXY))
					{
						// A tile lock gets a fresh Guid as its Key, so its Key identifies neither
						// the layer nor the tile, and no handler is attached to it.
						locks[layerId][tileXY] = new LayerLock(Guid.NewGuid());
					}
					return locks[layerId][tileXY];
				}
			}
		}

		Dictionary<Guid, Dictionary<Point, ILock>> locks = new Dictionary<Guid, Dictionary<Point, ILock>>();
		private readonly object syncObject = new object();
	}
	#endregion


	#region LockCollection
	internal class LockCollection : Dictionary<Guid, ILock>, ILockCollection
	{
	}
	#endregion

	#region LayerLock
	internal class LayerLock : ILock, IUnlock
	{
		/// <summary>
		/// Null when no exclusive grant is held; there is at most one.
		/// </summary>
		private LayerLockKey exclusiveLock;
		public LayerLock(Guid key)
		{
			this.key = key;
		}

		public IDisposable Lock()
		{
			return LockFor(Base.Interfaces.LayerPermission.AllWithHolderSupport);
		}

		public IDisposable LockFor(Base.Interfaces.LayerPermission permissions)
		{
			LockKey k;
			lock (syncObject)
			{
				// Shared grants are refused only while an exclusive grant exists; they never block
				// one another, whatever permissions they carry.
				if (exclusiveLock != null)
				{
					throw new LockedException();
				}

				k = new LayerLockKey(this, permissions, Guid.NewGuid());
				// Keyed by a new Guid so that each grant can be released on its own.
				currentLocks[k.Key] = k;
			}
			// Called after leaving syncObject, so IsLockedChanged handlers run without it held.
			EvaluateIsLocked();
			return k;
		}

		public IDisposable ExclusiveLock()
		{
			lock (syncObject)
			{
				// An exclusive grant needs both no shared grants and no exclusive grant.
				if (currentLocks.Count > 0 || exclusiveLock != null)
				{
					throw new LockedException();
				}

				exclusiveLock = new LayerLockKey(this, Base.Interfaces.LayerPermission.AllWithHolderSupport, Guid.NewGuid());
			}
			EvaluateIsLocked();
			return exclusiveLock;
		}

		public IDisposable WaitForLock(TimeSpan timeout)
		{
			return WaitForLock(timeout, Base.Interfaces.LayerPermission.AllWithHolderSupport);
		}

		public IDisposable WaitForLock(TimeSpan timeout, Base.Interfaces.LayerPermission permissions)
		{
			TimeSpan slept = TimeSpan.Zero;
			while (true)
			{
				try
				{
					return LockFor(permissions);
				}
				catch (LockedException e)
				{
					// slept counts only sleep time. Example with a 250 ms timeout: the attempts at
					// slept 0, 100 and 200 fail and sleep, and the fourth failure at 300 throws. A
					// zero timeout gives exactly one attempt.
					if (slept >= timeout)
					{
						throw new TimeoutException("Timeout waiting for exclusive lock", e);
					}

					slept += waitSpan;
					Thread.Sleep(waitSpan);
				}
			}
		}

		/// <summary>
		/// Poll interval shared by both wait methods.
		/// </summary>
		private readonly TimeSpan waitSpan = TimeSpan.FromMilliseconds(100);

		public IDisposable WaitForExclusiveLock(TimeSpan timeout)
		{
			TimeSpan slept = TimeSpan.Zero;
			while (true)
			{
				try
				{
					return ExclusiveLock();
				}
				catch (LockedException e)
				{
					if (slept >= timeout)
					{
						throw new TimeoutException("Timeout waiting for exclusive lock", e);
					}
					slept += waitSpan;
					Thread.Sleep(waitSpan);
				}
			}
		}

		public Guid Key
		{
			get { return key; }
		}
		private readonly Guid key;


		public bool IsLocked
		{
			get
			{
				return isLocked;
			}
			private set
			{
				if (isLocked != value)
				{
					isLocked = value;
					OnIsLockedChanged(isLocked);
				}
			}
		}
		private bool isLocked;

		public bool IsLockedFor(Base.Interfaces.LayerPermission permissions)
		{
			lock (syncObject)
			{
				// An exclusive grant counts as locked for every permission set.
				if (exclusiveLock != null)
				{
					return true;
				}

				foreach (LayerLockKey layerLockKey in currentLocks.Values)
				{
					if (layerLockKey.Locks(permissions))
					{
						return true;
					}
				}

				return false;
			}
		}


		private readonly Dictionary<object, LockKey> currentLocks = new Dictionary<object, LockKey>();

		#region Events
		public event EventHandler<LockChangedEventArgs> IsLockedChanged;

		protected void OnIsLockedChanged(bool isLocked)
		{
			if (IsLockedChanged != null)
			{
				IsLockedChanged(this, new LockChangedEventArgs(Key, isLocked));
			}
		}

		#endregion

		private readonly object syncObject = new object();
		public void Unlock(object key)
		{
			lock (syncObject)
			{
				// == between two object references compares identity, so this matches only the
				// very Key object the LockKey holds, which LockKey.Dispose passes.
				if (exclusiveLock != null && (exclusiveLock.Key == key))
				{
					exclusiveLock = null;
				}
				// An unknown key is ignored, so releasing the same key again changes nothing.
				if (currentLocks.ContainsKey(key))
				{
					currentLocks.Remove(key);
}
			}
			EvaluateIsLocked();
		}
		private void EvaluateIsLocked()
		{
			// True while at least one shared or exclusive grant exists.
			IsLocked = currentLocks.Count > 0 || exclusiveLock != null;
		}


	}
	#endregion

	#region LockKey
	internal class LockKey : IDisposable
	{
		public object Key { get; private set; }

		public LockKey(IUnlock myLock, object key)
		{
			this.myLock = myLock;
			this.Key = key;
		}
		private readonly IUnlock myLock;

		private bool disposed;
		/// <summary>
		/// Releases a grant that was never disposed; it runs on the finalizer thread.
		/// </summary>
		~LockKey()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			// The flag makes repeated Dispose calls release once, and SuppressFinalize stops the
			// finalizer from releasing again.
			if (!disposed)
			{
				disposed = true;
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			myLock.Unlock(Key);
		}
	}

	internal class LayerLockKey : LockKey
	{
		private Base.Interfaces.LayerPermission Permissions { get ; set; }

		public LayerLockKey(IUnlock myLock, Base.Interfaces.LayerPermission permissions, object key) : base(myLock, key)
		{
			Permissions = permissions;
		}

		public bool Locks(Base.Interfaces.LayerPermission permissions)
		{
			// Bitwise overlap test: held flags 011 and queried 010 share a bit, so true; queried
			// 100 gives false.
			return ((Permissions & permissions) != 0);
		}
	}
	#endregion
}
