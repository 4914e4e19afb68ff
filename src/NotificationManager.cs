/*
 * Routes posted notifications to observer actions on the thread pool and wakes threads blocked
 * waiting on a topic or a session. All state lives in dictionaries keyed by topic or session id,
 * where id 0 holds observers added without a session and startSession hands out ids from 2 upward,
 * bound to the calling thread. post first wakes topic waiters, then queues one task per matching
 * observer and per "*" observer in every session; endSession drops a session's observers, thread
 * and error handler and wakes its waiters. One lock object serialises every change to these maps.
 */
namespace PrivaRo;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

// Provides support for sessions and waiting for topices and sessions
public class NotificationManager : INotificationManager {
    /// <summary>
    /// A new list is built on each read, so changes a caller makes to it are not kept.
    /// </summary>
    public List<string> RegisteredTopicDescriptions => new List<string>() {
        "Test Complete"
    };

    // DebugTrace
    Action<string> _debugCallback = null;

    /// <summary>
    /// Sends a fixed line through the new action at once, so the caller sees that tracing is
    /// connected.
    /// </summary>
    public void setDebugTrace(Action<string> action) {
        _debugCallback = action;
        _debugCallback.Invoke("DEBUG TRACE SET!");
    }
    /// <summary>
    /// Does nothing until setDebugTrace has supplied an action.
    /// </summary>
    public void debugTrace(string s) {
        _debugCallback?.Invoke(s);
    }

    // Sessions and threads support
    int _nextSessionId = 1;
    /// <summary>
    /// Session id to topic to observer actions; the topic "*" marks actions that receive every
    /// posted topic.
    /// </summary>
    Dictionary<int, Dictionary<string, List<Action<INotification>>>> _observers = new Dictionary<int, Dictionary<string, List<Action<INotification>>>>();
    /// <summary>
    /// Events of threads blocked in waitFor, by topic; a post of the topic sets them all and drops
    /// the topic's entry.
    /// </summary>
    Dictionary<string, List<ManualResetEventSlim>> _topicsWaiting = new Dictionary<string, List<ManualResetEventSlim>>();
    /// <summary>
    /// The same events again, by session, so endSession can release a session's waiters whatever
    /// topic they wait for.
    /// </summary>
    Dictionary<int, List<ManualResetEventSlim>> _sessionWaiting = new Dictionary<int, List<ManualResetEventSlim>>();
    /// <summary>
    /// Thread that called startSession for each session id; postOnError only reaches sessions
    /// listed here.
    /// </summary>
    Dictionary<int, Thread> _sessions = new Dictionary<int, Thread>();
    /// <summary>
    /// At most one handler per session, since registration uses Dictionary.Add.
    /// </summary>
    Dictionary<int, Func<INotification,bool>> _onErrorHandlers = new Dictionary<int, Func<INotification,bool>>();
    // Guards the dictionaries and lists above, which callers reach from many threads.
    object _lock = new object();

    public NotificationManager() {
        // Session 0 must exist before the first addObserver(topic, action) call, which indexes it
        // directly.
        _observers[0] = new Dictionary<string, List<Action<INotification>>>();
    }

    public void waitFor(string topic, int timeoutInMilliseconds = Timeout.Infinite) {
        List<ManualResetEventSlim> waitList;
        var e = new ManualResetEventSlim(false);
        lock (_lock) {
            if (!_topicsWaiting.TryGetValue(topic, out waitList)) {
                waitList = new List<ManualResetEventSlim>();
                _topicsWaiting[topic] = waitList;
            }
            // The event is listed under the lock before the wait starts, so any post from then on
            // sets it; a post that ran earlier is not seen.
            waitList.Add(e);
        }

        // The bool from Wait is dropped, so a timeout and a post look the same to the caller;
        // Timeout.Infinite (-1) waits without limit.
        e.Wait(timeoutInMilliseconds);
        // A timed-out event would otherwise stay listed until the next post.
        lock (_lock) waitList.Remove(e);
    }

    public void waitFor(int session, string topic, int timeoutInMilliseconds = Timeout.Infinite) {
        List<ManualResetEventSlim> waitList, sessionWaitList;
        var e = new ManualResetEventSlim(false);
        lock (_lock) {
            if (!_topicsWaiting.TryGetValue(topic, out waitList)) {
                waitList = new List<ManualResetEventSlim>();
                _topicsWaiting[topic] = waitList;
            }
            if (!_sessionWaiting.TryGetValue(session, out sessionWaitList)) {
                sessionWaitList = new List<ManualResetEventSlim>();
                _sessionWaiting[session] = sessionWaitList;
            }
            // One event sits in both lists, so either a post of the topic or endSession of the
            // session releases the caller.
            waitList.Add(e);
            sessionWaitList.Add(e);
        }

        e.Wait(timeoutInMilliseconds);
        // Released or timed out, the event leaves both lists, so a long session does not collect
        // them.
        lock (_lock) {
            waitList.Remove(e);
            sessionWaitList.Remove(e);
        }
    }
    /// <summary>
    /// Callers hold _lock. The list is removed after its events are set, so each waiter is released
    /// at most once and later waiters start a new list; the waiters' own Remove calls then act on
    /// the detached list.
    /// </summary>
    private void checkWaiting(string topic) {
        if (_topicsWaiting.TryGetValue(topic, out List<ManualResetEventSlim> list)) {
            foreach (ManualResetEventSlim e in list) {
                e.Set();
            }
            _topicsWaiting.Remove(topic);
        }
    }
    /// <summary>
    /// Callers hold _lock; events of this session that are also listed under a topic stay there
    /// until their waiter removes them.
    /// </summary>
    private void releaseWaiting(int session) {
        if (_sessionWaiting.TryGetValue(session, out List<ManualResetEventSlim> list)) {
            foreach (ManualResetEventSlim e in list) {
                e.Set();
            }
            _sessionWaiting.Remove(session);
        }
    }

    public void registerOnErrorHandler(int session, Func<INotification,bool> func) {
        // A second registration for the same session throws ArgumentException to the caller, as
        // nothing here catches it.
        lock (_lock) _onErrorHandlers.Add(session, func);
    }
    public void addObserver(string topic, Action<INotification> action) {
        // Add observer to session 0 (aka the no session session)
        try {
            lock (_lock) {
                // The topic's list is created on first use; duplicate actions are kept and each
                // copy runs on every post.
                if (!_observers[0].ContainsKey(topic)) {
                    _observers[0].Add(topic, new List<Action<INotification>>());
                }
                _observers[0][topic].Add(action);
            }
        } catch (Exception e) {
            debugTrace($"caught exception in addObserver: {e.Message}");
        }
    }
    public void addObserver(int session, string topic, Action<INotification> action) {
        try {
            lock (_lock) {
                // An id never returned by startSession, or one already ended, has no entry, so the
                // indexer throws KeyNotFoundException; it is caught below and the observer is not
                // added.
                if (!_observers[session].ContainsKey(topic)) {
                    _observers[session].Add(topic, new List<Action<INotification>>());
                }
                _observers[session][topic].Add(action);
            }
        } catch (Exception e) {
            debugTrace($"caught exception in addObserver: {e.Message}");
        }
    }
    void processOnError(INotification notification = null) {
    }

    [Obsolete]
    public void postOnError(INotification? notification = null) {

        Task.Factory.StartNew(() => {
            // Post to all sessions. The lock is held while a thread is suspended, so no thread is
            // ever left suspended inside it.
            lock (_lock) foreach (var entry in _onErrorHandlers) {
                var func = entry.Value;
                // A missing notification or info map is filled in before any handler runs, and the
                // same object then goes to every handler.
                if (notification == null) notification = new Notification();
                if (notification.info == null) notification.info = new Dictionary<string,string>();

                // Handlers whose session has no recorded thread are skipped.
                if (_sessions.TryGetValue(entry.Key, out Thread thread)) {
                    thread.Suspend();
                    // handler returns true if the session can continue
                    if (func(notification)) {
                        thread.Resume();
                    } else {
                        // After a handler returns false, the session's thread entry is dropped, so
                        // later postOnError calls skip it; its observers and handler remain until
                        // endSession.
                        _sessions.Remove(entry.Key);

                        // Notify
                        post("NC_SESSION_TERMINATE_REQUEST", new Notification() {
                            sender = this,
                            name = "NC_SESSION_TERMINATE_REQUEST",
                            info = new Dictionary<string,string>() { { "thread_name", thread.Name } }
                        });
                    }
                }
            }
            return;
        });
    }

    public void post(string topic, INotification? notification = null) {
        // Waiters are released before the ON_ERROR check, so threads waiting on that topic still
        // wake even though the call then throws.
        lock (_lock) checkWaiting(topic);

        if (_debugCallback != null) {
            _debugCallback.Invoke(topic);
        }
        if (topic == "ON_ERROR") {
            throw new NotSupportedException("ON_ERROR topic no longer supported, call postOnError(notification) [Obsolete]");
        }

        try {
            List<Action<INotification>> lstObservers = null;

            // Every session's observers get the post, not only one session's; the lock is held
            // while tasks are queued, not while the actions run.
            lock (_lock) foreach (var session in _observers.Keys) {
                _observers[session].TryGetValue(topic, out lstObservers);
                // Each action runs in its own thread-pool task with the same notification object,
                // so actions may overlap and finish in any order, and an exception inside an
                // action ends its task rather than reaching the catch below.
                if (lstObservers != null) {
                    // Call observers
                    foreach (var action in lstObservers) {
                        if (_debugCallback != null) {
                            _debugCallback.Invoke("ABOUT TO CALL ACTION");
                        }
                        // Asynchronous, non-blocking call
                        Task.Factory.StartNew(() => {
                            // Synchronous, blocking call
                            action(notification);
                        });
                    }
                }
                // Call watch-alls
                _observers[session].TryGetValue("*", out lstObservers);
                // Actions under "*" are queued for every topic; when the posted topic is itself
                // "*", they are found twice and run twice.
                if (lstObservers != null) {
                    // Call observers
                    foreach (var action in lstObservers) {
                        if (_debugCallback != null) {
                            _debugCallback.Invoke("ABOUT TO CALL * ACTION");
                        }
                        // Asynchronous, non-blocking call
                        Task.Factory.StartNew(() => {
                            // Synchronous, blocking call
                            action(notification);
                        });
                    }
                }
            }
        } catch (Exception e) {
            debugTrace("NotificationManager:EXCEPTION CAUGHT IN post!:" + e.Message);
        }
    }

    public int startSession() {
        // Start a notification session bound to the current thread
        // Return the new session id
        lock (_lock) {
            // Incrementing before use means the first session gets id 2 and the next 3; id 0 is
            // the sessionless slot and 1 is never handed out.
            _nextSessionId++;
            _observers[_nextSessionId] = new Dictionary<string, List<Action<INotification>>>();
            // The calling thread is recorded, so postOnError targets the thread that started the
            // session.
            _sessions[_nextSessionId] = Thread.CurrentThread;
            return _nextSessionId;
        }
    }

    /// <summary>
    /// Dictionary.Remove returns false rather than throwing for an unknown id; waiters listed in
    /// _sessionWaiting are released.
    /// </summary>
    public void endSession(int sessionId) {
        // Passing 0 also removes the sessionless observers, after which addObserver without a
        // session only traces a KeyNotFoundException.
        try {
            lock (_lock) {
                _observers.Remove(sessionId);
                _sessions.Remove(sessionId);
                _onErrorHandlers.Remove(sessionId);
                // Releasing inside the same lock keeps a concurrent waitFor for this session from
                // listing an event between the release and the removal of its list.
                releaseWaiting(sessionId);
            }
        } catch (Exception) {
            // nothing to do .. just means that the session we wanted to clear was not there...
        }
    }
}
