using System.Collections.Generic;
using System.Threading;

namespace DRAVEVIO.Robotics.Paint.Threading
{
    /// <summary>
    /// One background thread that runs queued jobs one at a time, in the order added
    /// </summary>
    public class WorkerThread
    {
        /// <summary>
        /// A job for the worker thread
        /// </summary>
        public abstract class JobBase
        {
            public abstract void Main();
        }

        private readonly Queue<JobBase> _jobs = new Queue<JobBase>();
        private readonly int _maxJobs;

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkerThread"/> class.
        /// </summary>
        /// <param name="maxJobs">The most jobs waiting; past it the oldest waiting job is dropped</param>
        public WorkerThread(int maxJobs)
        {
            _maxJobs = maxJobs;
        }

        public bool EventOnDifferentThread { get; set; }

        /// <summary>
        /// Starts the thread.
        /// </summary>
        public void Start()
        {
            Thread thread = new Thread(Run);
            thread.Name = "WorkerThread";
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Queues a job.
        /// </summary>
        public void AddJob(JobBase job)
        {
            lock (_jobs)
            {
                if (_jobs.Count >= _maxJobs)
                {
                    _jobs.Dequeue();
                }
                _jobs.Enqueue(job);
                Monitor.Pulse(_jobs);
            }
        }

        private void Run()
        {
            while (true)
            {
                JobBase job;
                lock (_jobs)
                {
                    while (_jobs.Count == 0)
                    {
                        Monitor.Wait(_jobs);
                    }
                    job = _jobs.Dequeue();
                }
                job.Main();
            }
        }
    }
}
