/*
 * Declares topic-based notification delivery: observers register actions per topic, optionally
 * inside a session, posts reach them, and callers can block until a topic is posted.
 */
namespace PrivaRo;

using System;
using System.Collections.Generic;
using System.Threading;

// Provides support for sessions and waiting for topices and sessions
public interface INotificationManager {
    List<string> RegisteredTopicDescriptions { get; }

    void addObserver(string topic, Action<INotification> action);
    void addObserver(int session, string topic, Action<INotification> action);
    void registerOnErrorHandler(int session, Func<INotification,bool> func);
    void post(string topic, INotification? notification = null);
    void postOnError(INotification? notification = null);
    void waitFor(string topic, int timeoutInMilliseconds = Timeout.Infinite);
    void waitFor(int session, string topic, int timeoutInMilliseconds = Timeout.Infinite);
    /// <summary>
    /// The returned id is the value to pass to the session overloads and to endSession.
    /// </summary>
    int startSession();
    void endSession(int sessionId);
}
