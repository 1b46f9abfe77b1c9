using System;
using System.Threading;
using ValbeRia.IO;
using Xunit;
using ZalvoVel;

namespace Galsavan.Tests
{
    public class ZalvoVelTests
    {
        [Fact]
        public void CachedPropertyReadsAgainAfterItsTimeSpanAndAfterInvalidate()
        {
            int reads = 0;
            // Each read increments the counter, so the returned value counts how often the factory
            // ran.
            CachedProperty<int> cache = new CachedProperty<int>(() => ++reads, TimeSpan.FromMilliseconds(200));

            Assert.Equal(1, cache.Get());
            Assert.Equal(1, cache.Get());
            // 300 ms exceeds the 200 ms lifetime, so the next Get reads again.
            Thread.Sleep(300);
            Assert.Equal(2, cache.Get());
            cache.Invalidate();
            // The cast reads through the cache as Get does, after Invalidate has forced a fresh
            // read.
            Assert.Equal(3, (int)cache);
        }

        [Fact]
        public void RetryStopsAfterItsCountAndRethrows()
        {
            int attempts = 0;
            // The count is total attempts, not retries: 3 gives three calls, then the exception is
            // rethrown.
            Assert.Throws<InvalidOperationException>(() => CSharp.Retry(() => { attempts++; throw new InvalidOperationException(); }, 3));
            Assert.Equal(3, attempts);

            attempts = 0;
            // Retry stops at the first success: the second attempt passes and three attempts go
            // unused.
            CSharp.Retry(() => { if (++attempts < 2) throw new InvalidOperationException(); }, 5);
            Assert.Equal(2, attempts);
        }

        [Fact]
        public void StaticEncryptionRoundTrip()
        {
            string encrypted = StaticEncryption.EncryptString("Geheim123!");
            Assert.NotEqual("Geheim123!", encrypted);
            Assert.Equal("Geheim123!", StaticEncryption.DecryptString(encrypted));
        }
    }
}
