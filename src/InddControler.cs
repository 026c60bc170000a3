/*
 * Hands out a fixed pool of named InDesign instances to jobs and takes them back. InddControler is
 * a lazily created singleton whose pool is built by Init on the first GetInstance call, so
 * InDesignInstanceName and MaxInDesignInstances must be set before any job asks. GetInstance
 * blocks in FindInstance, polling every 100 ms, until an instance can be marked Busy for the job.
 * FreeInstance returns it to Available through InddInstance.Free. Every read or change of the pool
 * happens inside a lock on the same string literal, so these sections exclude each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;

namespace MelodyManager
{
    public sealed class InddControler
    {
        #region Singleton pattern
        private static Logger _log = LogManager.GetCurrentClassLogger();

        private static volatile InddControler _instance = null;
        private static object _syncRoot = new object();

        List<InddInstance> _inddInstances;

        private InddControler()
        {
        }

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the controller exists,
        /// and the inner test stops two threads that both saw null from each creating one.
        /// </summary>
        public static InddControler Current
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                            _instance = new InddControler();
                    }
                }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// Both settings are read only by Init, once, when the first GetInstance call builds the
        /// pool; changing them afterwards does not resize or rename it.
        /// </summary>
        public string InDesignInstanceName { get; set; }
        public int MaxInDesignInstances { get; set; }

        /// <summary>
        /// Fills job.InDesignInstance: a job with MaxInDesignInstances of 0 gets an empty string
        /// and no instance, while any other value blocks in FindInstance until one is assigned.
        /// </summary>
        public void GetInstance(Job job) {
            // The pool is built here under the pool lock, so only one caller runs Init.
            lock ("_inddInstances")
                if (_inddInstances == null)
                    Init();
            if (job.MaxInDesignInstances != 0)
            {
                _log.Info("InDesign instance requested for task '{0}' with jobid '{1}'", job.Task, job.JobId);
                FindInstance(job);
                _log.Info("InDesign instance '{0}' given for task '{1}' with jobid '{2}'", job.InDesignInstance, job.Task, job.JobId);
            }
            else
            {
                // Because the value stays empty, every later read of Job.InDesignInstance for this
                // job calls GetInstance again.
                job.InDesignInstance = string.Empty;
                _log.Info("No InDesign instance given for task '{0}'", job.Task);
            }
        }

        /// <summary>
        /// Returns the job's instance to the pool; jobs with MaxInDesignInstances of 0 never
        /// received one, so they return at once.
        /// </summary>
        public void FreeInstance(Job job) 
        {
            if (job.MaxInDesignInstances == 0)
                return;
            lock ("_inddInstances")
            {
                // A job that owns no instance has nothing to free; reading its InDesignInstance
                // below would request one while this lock is held.
                if (_inddInstances == null || !_inddInstances.Exists(i => i.JobId == job.JobId))
                    return;
                var inddInstance = _inddInstances.Find(i => i.Name == job.InDesignInstance);
                if (inddInstance != null)
                {
                    //il se pourrait qu'entre temps l'instanced - faulted - ait ete prise pas un autre process
                    if (job.JobId != inddInstance.JobId)
                        return;
                    try
                    {
                        // Free throws unless the instance is Busy, so a Faulted instance stays
                        // Faulted and the exception is only logged.
                        inddInstance.Free();
                        _log.Info("InDesign instance '{0}' has been freed for task '{1}' with jobid '{2}'", job.InDesignInstance, job.Task, job.JobId);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex.Message);
                    }
                }
                else
                    _log.Error("No InDesign instance found with name '{0}'", job.InDesignInstance);
            }
        }

        /// <summary>
        /// Retries until an instance is assigned, with no upper bound on the wait.
        /// MaxInDesignInstances of -1 means any Available instance in the pool; a positive value
        /// caps how many instances this task may hold at once.
        /// </summary>
        private void FindInstance(Job job)
        {
            InddInstance inddInstance = null;
            int count = 0;
            while(true)
            {
                lock ("_inddInstances")
                {
                    //nombre d'instance reellement disponible
                    int numInstances = 0;
                    //nombre maximum d'instances que l'utilisateur veut lancer
                    int numMaxInstances = 0;
                    if (job.MaxInDesignInstances == -1)
                    {
                        numInstances = _inddInstances.Count(i => i.State == InddInstance.States.Available);
                        numMaxInstances = _inddInstances.Count;
                        inddInstance = _inddInstances.Find(i => i.State == InddInstance.States.Available);
                    }
                    else
                    {
                        // Instances counted against the cap are those tagged with this task and
                        // not Available, so Faulted ones count too; the chosen instance can be any
                        // Available one. Example: cap 2 with one Busy for the task gives
                        // numInstances 1 and logs 1/2.
                        var busyInstances = _inddInstances.Count(i => i.TaskName == job.Task && i.State != InddInstance.States.Available);
                        if (busyInstances < job.MaxInDesignInstances)
                        {
                            numInstances = job.MaxInDesignInstances - busyInstances;
                            numMaxInstances = job.MaxInDesignInstances;
                            inddInstance = _inddInstances.Find(i => i.State == InddInstance.States.Available);
                        }
                    }
                    if (inddInstance != null)
                    {
                        _log.Info("Available InDesign instances for task '{0}': {1}/{2}", job.Task, numInstances, numMaxInstances);
                        // Setting Busy, task and job inside the lock is what reserves the
                        // instance; FreeInstance later matches on JobId.
                        inddInstance.State = InddInstance.States.Busy;
                        inddInstance.TaskName = job.Task;
                        inddInstance.JobId = job.JobId;
                        job.InDesignInstance = inddInstance.Name;
                    }
                }

                if (inddInstance != null)
                    break;

                // count is 0 on the first miss, so the message appears on the 1st, 11th, 21st
                // attempt, about once a second given the 100 ms sleep.
                if (count++ % 10 == 0)
                    _log.Info("No available InDesign instance found for task '{0}'. Waiting before retry.", job.Task);

                // The sleep is outside the lock, so FreeInstance and other callers can change the
                // pool meanwhile.
                System.Threading.Thread.Sleep(100);                
            }
        }

        /// <summary>
        /// Names start at 1: with name "Indd" and a maximum of 3 the pool holds Indd_1, Indd_2 and
        /// Indd_3; a maximum of 0 leaves it empty, and FindInstance then finds nothing.
        /// </summary>
        private void Init()
        {
            _inddInstances = new List<InddInstance>();
            for (int i = 0; i < MaxInDesignInstances; i++)
            {
                _inddInstances.Add(new InddInstance(InDesignInstanceName + "_" + (i + 1)));
            }
        }
    }

    /// <summary>
    /// One pool slot: its name plus the task and job holding it, both empty while Available.
    /// </summary>
    public class InddInstance
    {
        public enum States { Available, Busy, Faulted };

        private static Logger _log = LogManager.GetCurrentClassLogger();

        public string Name { get; set; }
        public States State { get; set; }
        public string TaskName { get; set; }
        public string JobId { get; set; }

        public InddInstance(string name)
        {
            Name = name;
            State = States.Available;
            TaskName = string.Empty;
            JobId = string.Empty;
        }

        /// <summary>
        /// force also resets a Faulted or Available instance; without it, those states throw.
        /// </summary>
        public void Free(bool force=false)
        {
            if (State == States.Busy || force)
            {
                State = States.Available;
                TaskName = string.Empty;
                JobId = string.Empty;
            }
            else
                throw new Exception(string.Format("InDesign instance '{0}' can't be freed because of its state.", Name));
        }
    }
}
