/*
 * Tests the system-wide lock, which one key object holds at a time. The holder asking again gets
 * null rather than a second token. Any other key gets LockedException. Keys are compared by
 * equality, so an equal Guid counts as the holder and can unlock.
 */
using System;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class SystemLockServiceTests
    {
        [Fact]
        public void FirstKeyLocksUntilItsTokenIsDisposed()
        {
            var service = new SystemLockService();
            service.Initialize();
            int changes = 0;
            service.IsLockedChanged += (sender, e) => changes++;
            object owner = new object();

            IDisposable token = service.Lock(owner);

            Assert.NotNull(token);
            Assert.True(service.IsLocked);
            // A repeat request from the holder returns null instead of a second token.
            Assert.Null(service.Lock(owner));
            Assert.Throws<LockedException>(() => service.Lock(new object()));

            token.Dispose();

            Assert.False(service.IsLocked);
            // Two changes: one on lock and one on release.
            Assert.Equal(2, changes);
        }

        [Fact]
        public void AnEqualKeyIsTheHolderAndAReleasedTokenIsRefused()
        {
            var service = new SystemLockService();
            Guid plugin = Guid.NewGuid();
            IDisposable token = service.Lock(plugin);

            Assert.True(service.IsLockedBy(new Guid(plugin.ToString())));
            service.Unlock(new Guid(plugin.ToString()));

            Assert.False(service.IsLocked);
            // Even with nothing locked, the released token is refused as a key.
            Assert.Throws<LockedException>(() => service.Lock(token));
        }
    }
}
