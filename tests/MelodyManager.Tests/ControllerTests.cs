/*
 * Tests Controller's scheduling on its static Jobs list, which each test replaces. They cover the
 * order and queue holds of GetNextJob, what clearQueue removes, and a Task whose Stop ends a job
 * still running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace MelodyManager.Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// The job is inserted minutesAgo minutes before now, and it is waiting and in no queue
        /// unless the arguments say otherwise.
        /// </summary>
        private static Job NewJob(string jobId, string task, int priority, int minutesAgo, string status = "waiting", string queueId = "", string globalQueueId = "")
        {
            return new Job { JobId = jobId, Task = task, Priority = priority, InsertionDate = DateTime.Now.AddMinutes(-minutesAgo), Status = status, QueueId = queueId, GlobalQueueId = globalQueueId };
        }

        [Fact]
        public void NextJobIsTheLowestPriorityValueThenTheOldest()
        {
            // For task t, "old" and "new" both have priority 1 and "old" is 10 minutes older, so
            // it comes first, and "late" at priority 2 comes last. "other task" has the lowest
            // value, 0, but belongs to task u and is never returned for t.
            Controller.Jobs = new List<Job>
            {
                NewJob("late", "t", 2, 30),
                NewJob("new", "t", 1, 10),
                NewJob("old", "t", 1, 20),
                NewJob("other task", "u", 0, 40),
            };

            Assert.Equal("old", Controller.GetNextJob("t").JobId);
            Assert.Equal("new", Controller.GetNextJob("t").JobId);
            Assert.Equal("late", Controller.GetNextJob("t").JobId);
            Assert.Null(Controller.GetNextJob("t"));
            // Each call marks the job it returns as processing, so a later call does not return it
            // again.
            Assert.Equal("processing", Controller.Jobs.Find(j => j.JobId == "old").Status);
        }

        [Fact]
        public void QueueWithAJobProcessingHoldsItsOtherJobsBack()
        {
            // "same queue" is held back because "running" in queue q is processing, and "same
            // global queue" is held back by a job of another task, u, processing in global queue
            // g. That leaves "free", even though its priority value of 2 is higher.
            Controller.Jobs = new List<Job>
            {
                NewJob("running", "t", 1, 50, "processing", queueId: "q"),
                NewJob("same queue", "t", 1, 40, queueId: "q"),
                NewJob("global running", "u", 1, 50, "processing", globalQueueId: "g"),
                NewJob("same global queue", "t", 1, 30, globalQueueId: "g"),
                NewJob("free", "t", 2, 20),
            };

            Assert.Equal("free", Controller.GetNextJob("t").JobId);
            Assert.Null(Controller.GetNextJob("t"));
        }

        [Fact]
        public void ClearQueueRemovesOldJobsThatAreNotWaiting()
        {
            // Only the job that is both 13 hours old and not waiting is removed, while an old
            // waiting job and a finished job one hour old are kept.
            Controller.Jobs = new List<Job>
            {
                NewJob("old finished", "t", 1, 13 * 60, "finish"),
                NewJob("old waiting", "t", 1, 13 * 60),
                NewJob("recent finished", "t", 1, 60, "finish"),
            };

            Controller.clearQueue();

            Assert.Equal(new[] { "old waiting", "recent finished" }, Controller.Jobs.ConvertAll(j => j.JobId));
        }

        [Fact]
        public void StopAbortsAJobStillRunning()
        {
            // Task resolves the assemblies a script references against the private bin path, which
            // the ASP.NET host sets.
            AppDomain.CurrentDomain.AppendPrivatePath(AppDomain.CurrentDomain.BaseDirectory);
            string script = Path.GetTempFileName() + ".cs";
            // OnProcess sleeps for 60 seconds, so the job is still processing when Stop is called.
            File.WriteAllText(script, "public class Slow : MelodyManager.IPlugin { public void OnStart(MelodyManager.TaskConfiguration c, NLog.Logger l) {} public void OnStop() {} " +
                "public string OnProcess(MelodyManager.Job j, string i, string o) { System.Threading.Thread.Sleep(60000); return \"\"; } }");
            var task = new Task(new TaskConfiguration { Id = "slow", InputPath = Path.GetTempPath(), OutputPath = Path.GetTempPath(),
                Script = new ScriptConfiguration { Language = "CSharp", PluginFiles = new List<string> { script }, ExternalAssemblies = new List<string>() } });
            Job job = NewJob("slow", "slow", 1, 0);
            Controller.Jobs = new List<Job> { job };
            task.Start();
            // The job leaves waiting once the task's worker has taken it.
            while (job.Status == "waiting")
                Thread.Sleep(100);

            task.Stop();

            // After Stop, the interrupted job is expected to end in the error status.
            Thread.Sleep(1000);
            Assert.Equal("error", job.Status);
        }
    }
}
