// The device stand-in's UI thread: one thread with a work queue, the SynchronizationContext the app's UI code runs on.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Device
{
    public sealed class UiThread : SynchronizationContext, IDisposable
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        int busy;

        public UiThread()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        // The last exception the app let escape on the UI thread (a phone would show a crash).
        public Exception Crash { get; set; }

        public bool IsIdle
        {
            get { return queue.Count == 0 && Volatile.Read(ref busy) == 0; }
        }

        public override void Post(SendOrPostCallback callback, object state)
        {
            if (!queue.IsAddingCompleted)
            {
                queue.Add(() => callback(state));
            }
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            Invoke(() => callback(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        // Runs the action on the UI thread and waits for it.
        public void Invoke(Action action)
        {
            if (Thread.CurrentThread == thread)
            {
                action();
                return;
            }
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Exception error = null;
                queue.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                // a UI thread that does not come back to its queue is what Android reports as "isn't responding"
                if (!done.Wait(TimeSpan.FromSeconds(60)))
                {
                    throw new TimeoutException("the app is not responding: its UI thread is blocked");
                }
                if (error != null)
                {
                    throw new InvalidOperationException(error.Message, error);
                }
            }
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                Interlocked.Exchange(ref busy, 1);
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Crash = e;
                }
                finally
                {
                    Interlocked.Exchange(ref busy, 0);
                }
            }
        }

        public void Dispose()
        {
            queue.CompleteAdding();
        }
    }
}
