/*
 * Exercises NotificationManager through xUnit facts covering topic and "*" observers, session
 * observers and waits, waitFor with and without a timeout, per-session error handlers, the
 * rejected "ON_ERROR" topic and the debug trace. Observers and waits finish on other threads, so
 * each fact syncs through ManualResetEventSlim, SpinWait or a thread parked by blockedThread, and
 * bounds those syncs by Timeout so a lost post fails the fact instead of hanging it. Most facts
 * build their own NotificationManager so observers and traces from one cannot reach another; the
 * first uses the shared NotificationCenter.Manager.
 */
namespace PrivaRo.Tests;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

public class NotificationManagerTests {
    const int Timeout = 10000;

    // Runs wait on a background thread and returns once that thread is blocked in it.
    static Thread blockedThread(Action wait, string name = null) {
        var thread = new Thread(() => wait()) { IsBackground = true, Name = name };
        thread.Start();
        // Polling for WaitSleepJoin, rather than just starting the thread, keeps a following post
        // from racing ahead of the blocking call; the assert fails the fact if the thread takes
        // longer than Timeout to block.
        Assert.True(SpinWait.SpinUntil(() => (thread.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != 0, Timeout));
        return thread;
    }

    [Fact]
    public void ObserversGetWhatIsPosted() {
        var manager = NotificationCenter.Manager;
        INotification received = null;
        var topicDone = new ManualResetEventSlim();
        var all = new List<string>();
        manager.addObserver("test.first", n => { received = n; topicDone.Set(); });
        // The "*" observer takes every topic, so both posts below should land in all.
        manager.addObserver("*", n => { lock (all) all.Add(n.name); });

        var posted = new Notification { name = "test.first", info = new Dictionary<string, string> { { "key", "value" } } };
        manager.post("test.first", posted);
        manager.post("test.second", new Notification { name = "test.second" });

        Assert.True(topicDone.Wait(Timeout));
        Assert.Same(posted, received);
        Assert.Equal("value", received.info["key"]);
        // The fact does not rely on delivery order: it polls until both names arrive, then
        // compares them sorted.
        Assert.True(SpinWait.SpinUntil(() => { lock (all) return all.Count == 2; }, Timeout));
        Assert.Equal(new[] { "test.first", "test.second" }, all.ToArray().OrderBy(t => t));
    }

    [Fact]
    public void SessionObserversLastUntilTheSessionEnds() {
        var manager = new NotificationManager();
        var traces = new List<string>();
        manager.setDebugTrace(traces.Add);
        int session = manager.startSession();
        var received = new ManualResetEventSlim();
        manager.addObserver(session, "test.session", n => received.Set());
        // Nothing posts "test.never", so the Join after endSession shows that ending the session
        // releases this wait.
        var waiter = blockedThread(() => manager.waitFor(session, "test.never"));

        manager.post("test.session");
        Assert.True(received.Wait(Timeout));

        manager.endSession(session);
        Assert.True(waiter.Join(Timeout));
        // Clearing the traces first means a missing "ABOUT TO CALL ACTION" entry shows that the
        // ended session's observer did not run.
        traces.Clear();
        manager.post("test.session");
        Assert.DoesNotContain("ABOUT TO CALL ACTION", traces);

        // Session 99 was never started here, and addObserver is expected to trace a caught
        // exception rather than throw.
        manager.addObserver(99, "test.session", n => { });
        Assert.Contains(traces, t => t.StartsWith("caught exception in addObserver"));
    }

    [Fact]
    public void WaitForReturnsOnPostOrTimeout() {
        var manager = new NotificationManager();
        var waiter = blockedThread(() => manager.waitFor("test.wait"));
        manager.post("test.wait");
        Assert.True(waiter.Join(Timeout));

        // One thread keeps waiting on a topic while this one keeps posting it.
        var busy = true;
        // Loops waitFor with 0 against 25 posts sent 20 ms apart; the Join passes only if the loop
        // exits once busy is cleared.
        var waits = new Thread(() => { while (busy) manager.waitFor("test.busy", 0); }) { IsBackground = true };
        waits.Start();
        for (int i = 0; i < 25; i++) { Thread.Sleep(20); manager.post("test.busy"); }
        busy = false;
        Assert.True(waits.Join(Timeout));

        var clock = Stopwatch.StartNew();
        manager.waitFor(manager.startSession(), "test.never", 200);
        // Checking for 150 rather than 200 leaves margin below the requested timeout.
        Assert.True(clock.ElapsedMilliseconds >= 150);
    }

    [Fact]
    public void ErrorHandlersDecideWhetherASessionGoesOn() {
        // Starts a session on a worker that registers handler, then waits for go.
        Thread worker(NotificationManager manager, Func<INotification, bool> handler, ManualResetEventSlim go) =>
            blockedThread(() => {
                manager.registerOnErrorHandler(manager.startSession(), handler);
                go.Wait();
            }, "worker");

        var goOn = new NotificationManager();
        INotification received = null;
        var handled = new ManualResetEventSlim();
        var go = new ManualResetEventSlim();
        var going = worker(goOn, n => { received = n; handled.Set(); return true; }, go);
        // With no argument, postOnError is expected to hand the handler a Notification whose info
        // is empty.
        goOn.postOnError();
        Assert.True(handled.Wait(Timeout));
        Assert.IsType<Notification>(received);
        Assert.Empty(received.info);
        go.Set();
        Assert.True(going.Join(Timeout));

        var stop = new NotificationManager();
        INotification request = null;
        var requested = new ManualResetEventSlim();
        // When the handler returns false, the manager is expected to post this topic with the
        // session thread's name, here "worker", in info.
        stop.addObserver("NC_SESSION_TERMINATE_REQUEST", n => { request = n; requested.Set(); });
        var release = new ManualResetEventSlim();
        var stopped = worker(stop, n => false, release);
        stop.postOnError(new Notification());
        Assert.True(requested.Wait(Timeout));
        Assert.Equal("worker", request.info["thread_name"]);
        // The test expects registering a handler for session 2 from this thread to throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => stop.registerOnErrorHandler(2, n => true));
        stopped.Resume();
        release.Set();
        Assert.True(stopped.Join(Timeout));
    }

    [Fact]
    public void OnErrorTopicIsRejectedButReleasesWaiters() {
        var manager = new NotificationManager();
        var waiter = blockedThread(() => manager.waitFor("ON_ERROR"));
        // Posting "ON_ERROR" throws NotSupportedException, but the waiter on that topic must still
        // be released.
        Assert.Throws<NotSupportedException>(() => manager.post("ON_ERROR"));
        Assert.True(waiter.Join(Timeout));
    }

    [Fact]
    public void DebugTraceGetsEachPostedTopic() {
        var manager = new NotificationManager();
        var traces = new List<string>();
        manager.setDebugTrace(traces.Add);
        // setDebugTrace traces "DEBUG TRACE SET!" at once, as the only entry so far.
        Assert.Equal(new[] { "DEBUG TRACE SET!" }, traces);
        manager.post("test.traced");
        Assert.Contains("test.traced", traces);
    }
}
