/*
 * Tests the layer and tile lock services. A layer lock can hold any number of permission locks at
 * once. While any of them is held, it refuses an exclusive lock. While the exclusive lock is held,
 * it refuses permission locks and reports every permission as locked. Turning the lock on or off
 * raises LockChanged with the layer's Guid. Lock objects are cached per key until ClearLocks,
 * after which a new object is handed out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class LockTests
    {
        private readonly Guid layer = Guid.NewGuid();

        [Fact]
        public void PermissionLocksCoexistAndAnExclusiveLockWaitsForThem()
        {
            var service = new LayerLockService();
            var changes = new List<LockChangedEventArgs>();
            service.LockChanged += (s, e) => changes.Add(e);
            // The indexer creates the lock the first time this Guid is used.
            var layerLock = (LayerLock)service[layer];

            IDisposable add = layerLock.LockFor(LayerPermission.Add);
            IDisposable delete = layerLock.LockFor(LayerPermission.Delete);

            Assert.Throws<LockedException>(() => layerLock.ExclusiveLock());
            Assert.True(layerLock.IsLockedFor(LayerPermission.Add));
            // Permissions are separate: holding Add and Delete does not lock HolderSupport.
            Assert.False(layerLock.IsLockedFor(LayerPermission.HolderSupport));

            add.Dispose();
            delete.Dispose();
            IDisposable exclusive = layerLock.ExclusiveLock();

            Assert.Throws<LockedException>(() => layerLock.LockFor(LayerPermission.Add));
            Assert.True(layerLock.IsLockedFor(LayerPermission.HolderSupport));

            exclusive.Dispose();

            Assert.False(layerLock.IsLocked);
            // There are four changes for five successful lock and release calls. The lock turns on
            // with the first permission lock and off when the last one is released, then on and
            // off once more for the exclusive lock. Failed attempts raise nothing.
            Assert.Equal(new[] { true, false, true, false }, changes.ConvertAll(e => e.IsLocked));
            Assert.All(changes, e => Assert.Equal(layer, e.Key));
        }

        [Fact]
        public void WaitForExclusiveLockGetsTheLockOnceFreedWithinTheTimeout()
        {
            var service = new LayerLockService();
            var layerLock = (LayerLock)service[layer];
            IDisposable held = layerLock.Lock();
            // Another thread frees the plain lock after about 300 ms, well inside the 5-second
            // wait below.
            var release = new Thread(() => { Thread.Sleep(300); held.Dispose(); });
            release.Start();

            using (service[layer].WaitForExclusiveLock(TimeSpan.FromSeconds(5)))
            {
                // While the exclusive lock is held, a second wait limited to 200 ms must time out.
                Assert.Throws<TimeoutException>(() => layerLock.WaitForExclusiveLock(TimeSpan.FromMilliseconds(200)));
            }
            release.Join();
        }

        [Fact]
        public void TileLocksAreOnePerLayerAndTileUntilCleared()
        {
            var service = new LayerTileLockService();
            ILayerTileLockService tiles = service;

            ILock tile = tiles[layer, new Point(1, 2)];

            // Tiles are keyed by layer Guid and point together, so (1,2) and (2,1) are different
            // keys.
            Assert.Same(tile, tiles[layer, new Point(1, 2)]);
            Assert.NotSame(tile, tiles[layer, new Point(2, 1)]);
            Assert.NotSame(tile, tiles[Guid.NewGuid(), new Point(1, 2)]);

            service.ClearLocks();

            Assert.NotSame(tile, tiles[layer, new Point(1, 2)]);
        }

        [Fact]
        public void ClearedLayerLocksAreForgotten()
        {
            var service = new LayerLockService();
            ILock first = service[layer];
            Assert.Same(first, service[layer]);

            service.ClearLocks();

            Assert.NotSame(first, service[layer]);
        }
    }
}
