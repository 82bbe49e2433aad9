/*
 * Tests a byte buffer that finds, copies and cuts out byte runs, a worker thread that keeps a
 * bounded number of waiting jobs, a thread pool whose waiting job can be handed a newer item, and
 * the parsing, equality and ordering of controller replies. Each threading test blocks a first job
 * on a ManualResetEvent and sleeps so that job is running. It then queues more work, releases the
 * event and sleeps again before checking what ran.
 */
using System.Collections.Generic;
using System.Threading;

using DRAVEVIO.Robotics.Paint.Collections;
using DRAVEVIO.Robotics.Paint.Controller.IRC5;
using DRAVEVIO.Robotics.Paint.Threading;
using Xunit;

namespace Transport.RC.Tests
{
    public class RuleTests
    {
        [Fact]
        public void MemoryBuilderFindsCopiesAndRemoves()
        {
            MemoryBuilder memory = new MemoryBuilder(2);
            // Only the first 6 of the 7 bytes are appended, so the buffer holds 9, 9, a1, a2, 5,
            // 6.
            memory.Append(new byte[] { 9, 9, 0xa1, 0xa2, 5, 6, 7 }, 6);
            Assert.Equal(6, memory.Length);
            Assert.Equal(2, memory.IndexOf(new byte[] { 0xa1, 0xa2 }));
            Assert.Equal(-1, memory.IndexOf(new byte[] { 0xa2, 0xa1 }));
            Assert.Equal(new byte[] { 0xa2, 5 }, memory.Get(3, 2));

            // Cuts the two bytes before the first a1, a2 match, so the match then starts at offset
            // 0.
            memory.TruncBeforeSignature(new byte[] { 0xa1, 0xa2 });
            Assert.Equal(new byte[] { 0xa1, 0xa2, 5, 6 }, memory.Get(0, memory.Length));

            // Removes 2 bytes from offset 1, a2 and 5, leaving a1 and 6.
            memory.Remove(1, 2);
            Assert.Equal(new byte[] { 0xa1, 6 }, memory.Get(0, memory.Length));

            // A signature split across two reads: the first half stays
            memory.TruncBeforeSignature(new byte[] { 6, 0xa1 });
            // The buffer a1, 6 holds no whole match of 6, a1, and the assertion expects both bytes
            // kept.
            Assert.Equal(2, memory.Length);
        }

        /// <summary>
        /// Adds its number to the shared list only once its optional event is set, so one job can
        /// hold the worker while others queue behind it.
        /// </summary>
        private class Job : WorkerThread.JobBase
        {
            private readonly List<int> _done;
            private readonly int _number;
            private readonly ManualResetEvent _wait;

            public Job(List<int> done, int number, ManualResetEvent wait)
            {
                _done = done;
                _number = number;
                _wait = wait;
            }

            public override void Main()
            {
                if (_wait != null)
                {
                    _wait.WaitOne();
                }
                lock (_done)
                {
                    _done.Add(_number);
                }
            }
        }

        [Fact]
        public void WorkerThreadRunsInOrderAndDropsTheOldestWaitingJob()
        {
            List<int> done = new List<int>();
            ManualResetEvent wait = new ManualResetEvent(false);
            WorkerThread worker = new WorkerThread(2);
            worker.Start();
            worker.AddJob(new Job(done, 0, wait));
            // Gives job 0 time to be taken and block, so it is running rather than waiting when
            // jobs 1 to 3 are queued.
            Thread.Sleep(200);
            for (int i = 1; i <= 3; i++)
            {
                worker.AddJob(new Job(done, i, null));
            }
            wait.Set();
            Thread.Sleep(300);
            lock (done)
            {
                // Three jobs wait behind the blocked job 0 on a worker built with 2, and the
                // oldest waiting one, job 1, is expected to be dropped.
                Assert.Equal(new[] { 0, 2, 3 }, done);
            }
        }

        [Fact]
        public void ThreadPoolGivesTheNewestItemToAWaitingJob()
        {
            ThreadPool<string> pool = new ThreadPool<string>(1);
            ManualResetEvent wait = new ManualResetEvent(false);
            List<object> seen = new List<object>();
            pool.QueueWorkItem(item => wait.WaitOne(), "busy");
            Thread.Sleep(200);
            pool.QueueWorkItem(item => { lock (seen) { seen.Add(item); } }, "a1");

            // The predicate compares the first letters of the waiting item and the new one, and b1
            // does not match a1, so false comes back.
            Assert.False(pool.RemoveJobWith((waiting, item) => ((string)waiting)[0] == ((string)item)[0], "b1"));
            // a2 matches a1, so the waiting job is expected to run with a2 instead, and a2 is the
            // only item the callback sees.
            Assert.True(pool.RemoveJobWith((waiting, item) => ((string)waiting)[0] == ((string)item)[0], "a2"));
            wait.Set();
            Thread.Sleep(300);
            lock (seen)
            {
                Assert.Equal(new object[] { "a2" }, seen);
            }
        }

        [Fact]
        public void ControllerInfoReadsTheNetscanReply()
        {
            ControllerInfo real = new ControllerInfo("10.0.0.2", "Netscan;3c;1;4;1-2-3;1;Name;3;System;17;0;");
            ControllerInfo virtualOne = new ControllerInfo("10.0.0.1", "Netscan;26;1;4;1-2-3;17;1;");
            Assert.Equal("1-2-3", real.GUID);
            Assert.False(real.Virtual);
            Assert.True(virtualOne.Virtual);

            Assert.Equal("", new ControllerInfo("10.0.0.2", "Netscan;1a;1;1;Name;17;0;").GUID);
            Assert.Equal("", new ControllerInfo("10.0.0.2", "Netscan;0d;4;").GUID);
            Assert.Equal("", new ControllerInfo("10.0.0.2", "garbage;x;4;1-2").GUID);

            // Equality needs only the host and GUID to match, because this shorter reply has no
            // name or system fields, and the hash codes agree too.
            Assert.Equal(real, new ControllerInfo("10.0.0.2", "Netscan;1a;1;4;1-2-3;"));
            Assert.Equal(real.GetHashCode(), new ControllerInfo("10.0.0.2", "Netscan;1a;1;4;1-2-3;").GetHashCode());
            Assert.NotEqual(real, new ControllerInfo("10.0.0.2", "Netscan;1a;1;4;1-2-4;"));
            List<ControllerInfo> list = new List<ControllerInfo> { real, new ControllerInfo("10.0.0.2", "Netscan;1a;1;4;0-2-3;"), virtualOne };
            list.Sort();
            Assert.Equal(new[] { "1-2-3", "0-2-3", "1-2-3" }, list.ConvertAll(info => info.GUID));
            Assert.Equal("10.0.0.1", list[0].Host);
        }
    }
}
