using System;
using System.Collections.Generic;
using System.Threading;

namespace DRAVEVIO.Robotics.Paint.Threading
{
    /// <summary>
    /// A fixed number of background threads that run queued work items
    /// </summary>
    /// <typeparam name="T">The type of the items handed to the callbacks</typeparam>
    public class ThreadPool<T>
    {
        private class Job
        {
            public Action<object> Callback;
            public T Item;
        }

        private readonly Queue<Job> _jobs = new Queue<Job>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadPool{T}"/> class.
        /// </summary>
        /// <param name="threads">The number of threads</param>
        public ThreadPool(int threads)
        {
            for (int i = 0; i < threads; i++)
            {
                Thread thread = new Thread(Run);
                thread.Name = "ThreadPool";
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// Queues a work item: a free thread calls callback(item).
        /// </summary>
        public void QueueWorkItem(Action<object> callback, T item)
        {
            lock (_jobs)
            {
                _jobs.Enqueue(new Job { Callback = callback, Item = item });
                Monitor.Pulse(_jobs);
            }
        }

        /// <summary>
        /// Gives item to the first waiting job whose item match(waiting item, item) accepts.
        /// </summary>
        /// <returns>True when a waiting job took the item</returns>
        public bool RemoveJobWith(Func<object, object, bool> match, T item)
        {
            lock (_jobs)
            {
                foreach (Job job in _jobs)
                {
                    if (match(job.Item, item))
                    {
                        job.Item = item;
                        return true;
                    }
                }
            }
            return false;
        }

        private void Run()
        {
            while (true)
            {
                Job job;
                lock (_jobs)
                {
                    while (_jobs.Count == 0)
                    {
                        Monitor.Wait(_jobs);
                    }
                    job = _jobs.Dequeue();
                }
                job.Callback(job.Item);
            }
        }
    }
}
