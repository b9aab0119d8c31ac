namespace Lanrora.Install
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Lanrora.Logger;

    /// <summary>
    /// Runs actions in the background: at once on a thread of their own, or in order through a
    /// low priority queue on the list's own worker thread.
    /// </summary>
    public class BackgroundJobList
    {
        public static readonly BackgroundJobList Instance = new BackgroundJobList("Background");

        private readonly string name;
        private readonly LinkedList<KeyValuePair<string, Action>> lowPriorityQueue = new LinkedList<KeyValuePair<string, Action>>();
        private Thread worker;

        public BackgroundJobList(string name)
        {
            this.name = name;
        }

        public void StartAsyncAction(string actionName, Action action)
        {
            new Thread(() => Run(actionName, action)) { Name = actionName, IsBackground = true }.Start();
        }

        /// <summary>
        /// Queues the action under its key; a key already queued is moved to the end with the new
        /// action, so each key is queued once.
        /// </summary>
        public void AddToLowPriorityQueueOrReorder(string key, Action action)
        {
            lock (lowPriorityQueue)
            {
                for (var node = lowPriorityQueue.First; node != null; node = node.Next)
                {
                    if (node.Value.Key == key)
                    {
                        lowPriorityQueue.Remove(node);
                        break;
                    }
                }
                lowPriorityQueue.AddLast(new KeyValuePair<string, Action>(key, action));
                if (worker == null)
                {
                    worker = new Thread(RunQueue) { Name = name, IsBackground = true, Priority = ThreadPriority.BelowNormal };
                    worker.Start();
                }
                Monitor.PulseAll(lowPriorityQueue);
            }
        }

        private void RunQueue()
        {
            while (true)
            {
                KeyValuePair<string, Action> next;
                lock (lowPriorityQueue)
                {
                    while (lowPriorityQueue.Count == 0)
                    {
                        Monitor.Wait(lowPriorityQueue);
                    }
                    next = lowPriorityQueue.First.Value;
                    lowPriorityQueue.RemoveFirst();
                }
                Run(next.Key, next.Value);
            }
        }

        private void Run(string actionName, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Tracer.Rade.Error(e, "Background action {0} of {1} failed", actionName, name);
            }
        }
    }
}
