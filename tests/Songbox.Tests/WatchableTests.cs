using System;
using CyreTro.Os.App;
using Xunit;

namespace Songbox.Tests
{
    public class WatchableTests
    {
        [Fact]
        public void ExecuteRunsInlineOnItsOwnThread()
        {
            var thread = new WatchableThread(e => { throw e; });
            int n = 0;
            thread.Execute(() => thread.Execute(() => n++));
            Assert.Equal(1, n);
            thread.Dispose();
        }
    }
}
