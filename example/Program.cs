using System;
using System.Collections.Generic;
using System.Threading;
using PrivaRo;

var manager = NotificationCenter.Manager;
manager.setDebugTrace(s => Console.WriteLine($"trace: {s}"));

// Observers run on tasks, so the main thread waits until both have printed.
var seen = new CountdownEvent(2);
manager.addObserver("greeting", n => { Console.WriteLine($"greeting observer got: {n.info["text"]}"); seen.Signal(); });
manager.addObserver("*", n => {
    Console.WriteLine($"* observer got: {n?.name ?? "a post with no notification"}");
    if (n?.name == "greeting") seen.Signal();
});
manager.post("greeting", new Notification { name = "greeting", info = new Dictionary<string, string> { { "text", "hello" } } });
seen.Wait(5000);

// Another thread posts the topic once the main thread is blocked on it.
var main = Thread.CurrentThread;
new Thread(() => {
    while ((main.ThreadState & ThreadState.WaitSleepJoin) == 0) Thread.Sleep(10);
    manager.post("work done");
}).Start();
manager.waitFor("work done");
Console.WriteLine("waitFor(\"work done\") returned after the post");
manager.waitFor(0, "nothing comes", 300);
Console.WriteLine("waitFor(0, \"nothing comes\", 300) returned after its timeout");

// A session on a worker thread whose error handler asks for it to end.
var terminated = new ManualResetEventSlim();
manager.addObserver("NC_SESSION_TERMINATE_REQUEST", n => {
    Console.WriteLine($"terminate request for thread: {n.info["thread_name"]}");
    terminated.Set();
});
int session = 0;
var registered = new ManualResetEventSlim();
var worker = new Thread(() => {
    session = manager.startSession();
    manager.registerOnErrorHandler(session, n => { Console.WriteLine("error handler: the session stops"); return false; });
    registered.Set();
    while (true) Thread.Sleep(50);
}) { Name = "worker", IsBackground = true };
worker.Start();
registered.Wait();
manager.postOnError(new Notification { name = "disk full" });
terminated.Wait(5000);
manager.endSession(session);
Console.WriteLine($"session {session} ended");
