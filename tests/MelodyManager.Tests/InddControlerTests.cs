/*
 * Tests InddControler's shared pool of instance names. Reading Job.InDesignInstance takes an
 * instance and blocks while the job's task is at its limit, and FreeInddInstance gives the
 * instance back.
 */
using System.Threading;
using Xunit;

namespace MelodyManager.Tests
{
    public class InddControlerTests
    {
        public InddControlerTests()
        {
            // The pool is built at its first use, from these two settings.
            InddControler.Current.InDesignInstanceName = "Indd";
            InddControler.Current.MaxInDesignInstances = 2;
        }

        private static Job NewJob(string jobId, string task, int maxInstances)
        {
            return new Job { JobId = jobId, Task = task, MaxInDesignInstances = maxInstances };
        }

        [Fact]
        public void TaskLimitMakesJobsWaitWhileMinusOneTakesAnyFreeInstance()
        {
            Job first = NewJob("a1", "a", 1);
            Assert.Equal("Indd_1", first.InDesignInstance);

            Job second = NewJob("a2", "a", 1);
            // Task "a" already holds its only allowed instance, so this read blocks and Join(500)
            // times out.
            var waiting = new Thread(() => second.InDesignInstance.ToString());
            waiting.Start();
            Assert.False(waiting.Join(500));

            // A limit of -1 takes any free instance, here the second of the two.
            Job unlimited = NewJob("b1", "b", -1);
            Assert.Equal("Indd_2", unlimited.InDesignInstance);

            first.FreeInddInstance();
            Assert.True(waiting.Join(5000));
            Assert.Equal("Indd_1", second.InDesignInstance);
            second.FreeInddInstance();
            unlimited.FreeInddInstance();
        }

        [Fact]
        public void FreeingAJobThatNoLongerOwnsTheInstanceKeepsItBusy()
        {
            Job stale = NewJob("s1", "s", -1);
            string instance = stale.InDesignInstance;
            stale.FreeInddInstance();
            Job owner = NewJob("s2", "s", -1);
            Assert.Equal(instance, owner.InDesignInstance);

            // The stale job no longer owns the instance, so freeing it leaves the instance with
            // its owner, and the next job gets a different one.
            stale.FreeInddInstance();

            Job next = NewJob("s3", "s", -1);
            Assert.NotEqual(instance, next.InDesignInstance);
            // Freeing from a job that never took an instance returns at once instead of blocking.
            var neverAsked = new Thread(() => NewJob("s4", "s", 1).FreeInddInstance());
            neverAsked.Start();
            Assert.True(neverAsked.Join(1000));
            owner.FreeInddInstance();
            next.FreeInddInstance();
        }
    }
}
