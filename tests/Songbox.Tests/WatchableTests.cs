/*
 * Tests the watchable thread, the single-value, ordered and unordered watchables, the list mirror,
 * file-backed settings, signal moderators and watcher helpers. Recorder implements all three
 * watcher interfaces and logs each callback as a short string, after asserting that the callback
 * runs on the watchable thread. Each test makes changes from the test thread and then compares the
 * log right after those calls return, so the calls must have finished their callbacks by then.
 * xUnit builds a new instance for each test, so every test gets a fresh thread and recorder, and
 * Dispose shuts that thread down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CyreTro.MediaServer.Server;
using CyreTro.Os.App;
using Xunit;

namespace Songbox.Tests
{
    public class WatchableTests : IDisposable
    {
        // Records every callback, checking each one arrives on the watchable thread.
        private class Recorder : IWatcher<int>, IOrderedWatcher<string>, IUnorderedWatcher<string>
        {
            private readonly IWatchableThread iThread;
            public readonly List<string> Log = new List<string>();

            public Recorder(IWatchableThread aThread)
            {
                iThread = aThread;
            }

            private void Add(string aEvent)
            {
                // Assert throws InvalidOperationException off the watchable thread, as the first
                // test shows, so a callback delivered on any other thread fails the test.
                iThread.Assert();
                Log.Add(aEvent);
            }

            public void ItemOpen(string aId, int aValue) { Add("open " + aId + " " + aValue); }
            /// <summary>
            /// Update and close entries omit the id, so only the "open" entry identifies which
            /// watchable is reporting.
            /// </summary>
            public void ItemUpdate(string aId, int aValue, int aPrevious) { Add("update " + aValue + " " + aPrevious); }
            public void ItemClose(string aId, int aValue) { Add("close " + aValue); }
            public void OrderedOpen() { Add("open"); }
            public void OrderedInitialised() { Add("initialised"); }
            public void OrderedAdd(string aItem, uint aIndex) { Add("add " + aItem + " " + aIndex); }
            public void OrderedMove(string aItem, uint aFrom, uint aTo) { Add("move " + aItem + " " + aFrom + " " + aTo); }
            public void OrderedRemove(string aItem, uint aIndex) { Add("remove " + aItem + " " + aIndex); }
            public void OrderedClose() { Add("close"); }
            public void UnorderedOpen() { Add("open"); }
            public void UnorderedInitialised() { Add("initialised"); }
            public void UnorderedAdd(string aItem) { Add("add " + aItem); }
            public void UnorderedRemove(string aItem) { Add("remove " + aItem); }
            public void UnorderedClose() { Add("close"); }
        }

        private readonly WatchableThread iThread;
        private readonly Recorder iRecorder;

        public WatchableTests()
        {
            // The delegate receives an exception and rethrows it rather than swallowing it.
            iThread = new WatchableThread(e => { throw e; });
            iRecorder = new Recorder(iThread);
        }

        public void Dispose()
        {
            iThread.Dispose();
        }

        [Fact]
        public void ExecuteRunsInlineOnItsOwnThread()
        {
            int n = 0;
            // The inner Execute is called while already on the thread and runs inline; queuing it
            // would wait on the thread that is waiting. n being 1 after the outer call shows that
            // Execute returns only after its action has run.
            iThread.Execute(() => iThread.Execute(() => n++));
            Assert.Equal(1, n);
            // The test runs on its own thread, not the watchable thread, so Assert fails here.
            Assert.Throws<InvalidOperationException>(() => iThread.Assert());
        }

        [Fact]
        public void InlineExecuteLetsOtherThreadsSchedule()
        {
            bool scheduled = false;
            iThread.Execute(() => iThread.Execute(() =>
            {
                // Another thread schedules work while the watchable thread is busy inside a nested
                // Execute; Join with a 5000 ms limit returns false if Schedule blocks, so a
                // blocked Schedule fails the test instead of hanging it.
                Thread other = new Thread(() => iThread.Schedule(() => { }));
                other.Start();
                scheduled = other.Join(5000);
            }));
            Assert.True(scheduled);
        }

        [Fact]
        public void WatcherIsOpenedUpdatedAndClosedInOrder()
        {
            var watchable = new Watchable<int>(iThread, "w", 1);
            watchable.AddWatcher(iRecorder);
            watchable.Update(2);
            watchable.RemoveWatcher(iRecorder);
            // After RemoveWatcher, Update still changes Value to 3, but the recorder logs nothing
            // more.
            watchable.Update(3);

            Assert.Equal(new[] { "open w 1", "update 2 1", "close 2" }, iRecorder.Log);
            Assert.Equal(3, watchable.Value);
        }

        [Fact]
        public void OrderedWatcherSeesAddsMovesAndRemovesWithIndices()
        {
            var list = new WatchableOrdered<string>(iThread);
            list.Add("a", 0);
            list.Add("b", 1);
            // Adding a watcher replays the existing items with their indices between "open" and
            // "initialised".
            list.AddWatcher(iRecorder);
            list.Add("c", 1);
            // The list is [a, c, b] after adding c at index 1; moving a from 0 to 2 gives [c, b,
            // a], and removing b at index 1 leaves [c, a].
            list.Move("a", 2);
            list.Remove("b");
            list.RemoveWatcher(iRecorder);

            Assert.Equal(new[] { "open", "add a 0", "add b 1", "initialised", "add c 1", "move a 0 2", "remove b 1", "close" }, iRecorder.Log);
            Assert.Equal(new[] { "c", "a" }, list.Values);
        }

        [Fact]
        public void MirrorHoldsTheListOnceOpenedAndFollowsIt()
        {
            var list = new WatchableOrdered<string>(iThread);
            list.Add("a", 0);
            var mirror = new Mirror<string>(list);
            int initialised = 0;
            int changed = 0;
            mirror.Initialised += (s, e) => initialised++;
            mirror.Changed += (s, e) => changed++;

            mirror.Open();
            Assert.Equal(new[] { "a" }, mirror.Value);

            // The earlier snapshot still reads {a} after the changes, so the mirror gives out a
            // new sequence rather than changing the one it returned before.
            IEnumerable<string> before = mirror.Value;
            list.Add("b", 0);
            list.Move("b", 1);
            Assert.Equal(new[] { "a", "b" }, mirror.Value);
            Assert.Equal(new[] { "a" }, before);
            Assert.Equal(1, initialised);
            // Initialised fires once on Open; Changed fires once for the add and once for the
            // move.
            Assert.Equal(2, changed);

            mirror.Dispose();
            list.Clear();
            // After Dispose the mirror keeps its last contents and no longer follows the list.
            Assert.Equal(new[] { "a", "b" }, mirror.Value);
        }

        [Fact]
        public void UnorderedWatcherSeesItemsAddedAndRemoved()
        {
            var set = new WatchableUnordered<string>(iThread);
            set.Add("a");
            set.AddWatcher(iRecorder);
            set.Add("b");
            set.Remove("a");
            set.RemoveWatcher(iRecorder);

            Assert.Equal(new[] { "open", "add a", "initialised", "add b", "remove a", "close" }, iRecorder.Log);
        }

        [Fact]
        public void SettingIsValidatedPersistedAndReadBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "settings");

            try
            {
                // Each call builds a new settings file object on the same path, so a second call
                // reads back what the first one saved. AddSetting takes a parser, a formatter, a
                // validator that rejects negatives, and a default of 7.
                Func<WatchableSetting<int>> open = () =>
                {
                    var file = new WatchableSettingsFile(iThread, path);
                    var s = file.AddSetting("n", int.Parse, v => v.ToString(), v => { if (v < 0) throw new ArgumentException(); return v; }, () => 7);
                    file.ReadSettings();
                    return s;
                };

                WatchableSetting<int> setting = open();
                // No settings file exists yet, so the default value is used.
                Assert.Equal(7, setting.CurrentValue);
                setting.Watchable.AddWatcher(iRecorder);
                setting.Set(5);
                Assert.Throws<ArgumentException>(() => setting.Set(-1));

                // The rejected Set(-1) leaves no entry in the log.
                Assert.Equal(new[] { "open n 7", "update 5 7" }, iRecorder.Log);
                WatchableSetting<int> reread = open();
                // A fresh reader gets 5 from the file, so Set(5) was written out.
                Assert.Equal(5, reread.CurrentValue);
                Assert.Equal(5, reread.Watchable.Value);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ModeratorsCoalesceSignals()
        {
            int quiet = 0;
            // With arguments 60000 and 3, two signals fire nothing and the third fires at once,
            // well before 60000 ms of quiet.
            using (var moderator = new ModeratorWaitUntilQuietUnless(60000, 3, () => Interlocked.Increment(ref quiet)))
            {
                moderator.Signal();
                moderator.Signal();
                Assert.Equal(0, quiet);
                moderator.Signal();
                Assert.True(SpinWait.SpinUntil(() => quiet == 1, 5000));
            }

            // With arguments 50 and 1000, one signal fires the action after a short quiet spell
            // rather than after many signals.
            using (var moderator = new ModeratorWaitUntilQuietUnless(50, 1000, () => Interlocked.Increment(ref quiet)))
            {
                moderator.Signal();
                Assert.True(SpinWait.SpinUntil(() => quiet == 2, 5000));
            }

            int rate = 0;
            var maxRate = new ModeratorMaxRate(300, () => Interlocked.Increment(ref rate));
            maxRate.Signal();
            Assert.True(SpinWait.SpinUntil(() => rate == 1, 5000));
            // Signals that arrive soon after a call are merged: the two here give no call at once,
            // then one more call, and no further call within 500 ms.
            maxRate.Signal();
            maxRate.Signal();
            Assert.Equal(1, rate);
            Assert.True(SpinWait.SpinUntil(() => rate == 2, 5000));
            Assert.False(SpinWait.SpinUntil(() => rate > 2, 500));
        }

        [Fact]
        public void CombinedWatchableDisposesBeforeAnyWatcherIsAdded()
        {
            var combined = new CombinedWatchable<int, int, int>(iThread, "sum", new Watchable<int>(iThread, "a", 1), new Watchable<int>(iThread, "b", 2), (a, b) => a + b);
            Assert.Equal(3, combined.Value);
            // Disposing before any watcher was added must not throw.
            combined.Dispose();
        }

        [Fact]
        public void WatcherCreatedWithACloseCallbackIsToldOfTheClose()
        {
            var watchable = new Watchable<int>(iThread, "w", 1);
            int closed = 0;
            // The null argument is passed as it stands; the close callback receives the value
            // current at Dispose time, so closed becomes 4 after the Update.
            Watcher<int> watcher = watchable.CreateWatcher(null, (v, p) => { }, v => closed = v);
            watchable.Update(4);
            watcher.Dispose();
            Assert.Equal(4, closed);
        }
    }
}
