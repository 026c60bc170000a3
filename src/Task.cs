/*
 * A worker bound to one task configuration. The constructor compiles the configuration's script
 * into an IPlugin, Start runs ProcessTasks on a new thread, and Stop ends that thread.
 * ProcessTasks polls the Controller for jobs with this task's Id and hands each job to the plugin
 * with per-job input and output folders. It then records a finish or error status and frees the
 * InDesign instance through InddControler. The process flag is written by Stop and read by the
 * worker thread, and OnStart, OnProcess and OnStop run on that thread in that order.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using NLog;

namespace MelodyManager
{
    class Task
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Thread processingJobsThread;
        private IPlugin plugin;

        private bool process = true;
        private TaskConfiguration taskConfiguration;

        public string Id;
        public int ProcessId;

        public Task(TaskConfiguration configuration)
        {
            try
            {
                this.Id = configuration.Id;
                PlugIn pg = new PlugIn(configuration.Script);
                // The running assembly and the NLog assembly are referenced so the script can use
                // IPlugin, Job, TaskConfiguration and Logger.
                if (!pg.Assemblies.Contains(System.Reflection.Assembly.GetExecutingAssembly().Location))
                {
                    pg.Assemblies.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
                }
                pg.Assemblies.Add(System.Reflection.Assembly.GetAssembly(log.GetType()).Location);
                pg.Compile();
                this.plugin = (IPlugin)pg.GetInterfaceInstance(typeof(IPlugin));
                // Null means the compiled script contains no IPlugin implementation.
                if(this.plugin == null)
                    throw new ArgumentException("PlugIn does not implement the IPlugin interface!");
                this.taskConfiguration = configuration;
            }
            catch (Exception e)
            {
                log.ErrorException(String.Format("Error with task '{0}'", Id), e);
                // Rethrown so Application_Start aborts on a broken script.
                throw e;
            }
        }

        public void Stop()
        {
            process = false;
            try
            {
                // A timeout after one second is logged through the catch below, and the thread is
                // then aborted.
                if (!processingJobsThread.Join(1000))
                    throw new TimeoutException("The job still running did not end within one second");
                this.plugin = null;
            }
            catch (Exception e)
            {
                log.ErrorException(String.Format("Error when stopping task process '{0}'", Id), e);
                try
                {
                    processingJobsThread.Abort();
                }
                catch{}
            }
        }

        public void Start()
        {
            processingJobsThread = new Thread(this.ProcessTasks);
            processingJobsThread.CurrentCulture = CultureInfo.InvariantCulture;
            processingJobsThread.Start();
        }

        /// <summary>
        /// Process the queued jobs of the task
        /// </summary>
        internal void ProcessTasks()
        {
            log.Debug("Process is watching queue for Task '{0}'", Id);
            Job jobToProcess = null; 
            try
            {
                if (plugin != null) // If the plugin is not set, no point to listen!
                    this.plugin.OnStart(this.taskConfiguration, log);

                while (process)
                {
                    // A null result means no job is waiting for this Id. The loop then polls every
                    // 500 ms, and after each job it pauses 100 ms.
                    jobToProcess = Controller.GetNextJob(this.Id);
                    if (jobToProcess != null)
                    {
                        try
                        {
                            if(plugin != null) // If the plugin is not set, no point to listen!
                            {
                                // Folders are named after the job: with OutputPath D:\out and
                                // JobId 42 the output goes to D:\out\42, and input is read from
                                // InputPath\42.
                                String outputPath = Path.Combine(taskConfiguration.OutputPath, jobToProcess.JobId);
                                Directory.CreateDirectory(outputPath);
                                jobToProcess.ProcessId = this.ProcessId;
                                jobToProcess.MaxInDesignInstances = taskConfiguration.MaxInDesignInstances;
                                log.Info("Starting job id '{0}'", jobToProcess.JobId);
                                jobToProcess.Content = plugin.OnProcess(jobToProcess, Path.Combine(taskConfiguration.InputPath, jobToProcess.JobId), outputPath);
                            }
                            jobToProcess.Status = "finish";
                            // The instance is freed on both the success and error paths, before
                            // the status is pushed to the Controller.
                            InddControler.Current.FreeInstance(jobToProcess);
                            Controller.UpdateJobStatus(jobToProcess);
                            log.Info("Job id '{0}' ended", jobToProcess.JobId);
                        }
                        catch (Exception e)
                        {
                            jobToProcess.Status = "error";
                            InddControler.Current.FreeInstance(jobToProcess);
                            // The full exception text becomes the job's message.
                            jobToProcess.Message = e.ToString();
                            Controller.UpdateJobStatus(jobToProcess);
                            log.Info("Job id '{0}' ended with error", jobToProcess.JobId);
                            log.Debug("Error with Task '{0}' :: {1}", Id, e.ToString());
                        }
                        Thread.Sleep(100);
                    }
                    else
                        Thread.Sleep(500);
                }
            }
            catch (ThreadAbortException a)
            {
                // Rethrown so the abort from Stop proceeds; OnStop is then skipped.
                throw a;
            }
            catch (Exception ex)
            {
                // Any other exception ends the polling loop, but OnStop below still runs.
                log.ErrorException(String.Format("Source '{0}'", Id), ex);
            }
            if (plugin != null)
                this.plugin.OnStop();
        }
    }
}
