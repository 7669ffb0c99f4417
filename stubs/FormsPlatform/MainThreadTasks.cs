// Part of the plain text stand-in of the Xamarin.Forms platform: the tasks the main thread started (a request to the
// fiscal server in Task.Run) that have not ended yet keep the screen busy, so the next typed command waits for them.
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Threading;

namespace FormsPlatform
{
    internal class MainThreadTasks : EventListener
    {
        static MainThreadTasks listener;
        static readonly HashSet<int> running = new HashSet<int>();

        internal static void Start() => listener = new MainThreadTasks();

        internal static bool Busy
        {
            get { lock (running) return running.Count > 0; }
        }

        protected override void OnEventSourceCreated(EventSource source)
        {
            // keywords Tasks | TaskStops: TaskScheduled and TaskCompleted
            if (source.Name == "System.Threading.Tasks.TplEventSource")
                EnableEvents(source, EventLevel.Informational, (EventKeywords)0x42);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if (e.EventName == "TaskScheduled" && TextPlatform.RunningAsMain)
                lock (running) running.Add((int)e.Payload[2]);
            else if (e.EventName == "TaskCompleted")
                lock (running) running.Remove((int)e.Payload[2]);
        }
    }
}
