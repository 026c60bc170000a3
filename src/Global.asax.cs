/*
 * Runs the application's start and end hooks and a background cleanup loop. Application_Start sets
 * the invariant culture, configures InddControler from app settings, and reads task configurations
 * from the "tasks" section. It then builds NbProcess Task workers for each active configuration
 * and starts them, reloads the saved job queue from App_Data/Queue.xml, registers the Superviser
 * and Admin routes, and starts a thread that prunes old directories. Application_End undoes this:
 * it stops the cleanup flag and every task, writes Controller.Jobs back to Queue.xml, and joins or
 * aborts the cleanup thread. The static fields are shared between these hooks and that thread, and
 * processClear is the cleanup loop's only stop signal.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Routing;
using System.Xml.Serialization;
using NLog;
using System.ServiceModel.Activation;
using System.Linq;

namespace MelodyManager
{
    public class Global : System.Web.HttpApplication
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A subdirectory is deleted once its last write time is more than this many hours old; the
        /// default is 12 when the key is absent. A non-numeric value makes Convert.ToInt32 throw
        /// during type initialization.
        /// </summary>
        private static readonly int maxHourClearDirectories =
            Convert.ToInt32(ConfigurationManager.AppSettings["MelodyManager.maxHourClearDirectories"] ?? "12");

        /// <summary>
        /// Cleanup runs only while total processor time is below this percentage (default 20).
        /// </summary>
        private static readonly int maxCPUClearDirectories =
            Convert.ToInt32(ConfigurationManager.AppSettings["MelodyManager.maxCPUClearDirectories"] ?? "20");

        /// <summary>
        /// Cleanup also needs more available memory than this many megabytes (default 200).
        /// </summary>
        private static readonly int minMemoryClearDirectories =
            Convert.ToInt32(ConfigurationManager.AppSettings["MelodyManager.minMemoryClearDirectories"] ?? "200");
        /// <summary>
        /// Filled by Application_Start and set back to null by Application_End once every worker
        /// has been stopped.
        /// </summary>
        private static List<Task> _tasks;
        /// <summary>
        /// Resolved at start, then reused at end to rewrite the queue.
        /// </summary>
        private static String _queueFilename;
        private static Thread clearThread;
        /// <summary>
        /// Read by ClearDirectories in its loop condition and between steps. A thread inside its
        /// 30-minute sleep only sees the change after waking, which is why Application_End joins it
        /// for one second and then aborts it.
        /// </summary>
        private static bool processClear = true;

        private void Application_End(object sender, EventArgs e)
        {
            try
            {
                // Cleared first so the cleanup thread quits at its next check while tasks are
                // being stopped.
                processClear = false;
                RouteTable.Routes.Clear();
                log.Debug("Stop tasks");
                if (_tasks != null)
                {
                    foreach (Task t in _tasks)
                    {
                        log.Debug("Scanning queue for task '{0}' stopping", t.Id);
                        // Each Stop waits up to one second for its worker thread and aborts it if
                        // it is still running.
                        t.Stop();
                        log.Debug("Scanning queue for task '{0}' stopped", t.Id);
                    }
                    _tasks.Clear();
                    _tasks = null;
                }
                Controller.clearQueue();
                log.Debug("Serialize Queue :: " + Controller.Jobs.Count);
                var xs = new XmlSerializer(typeof (List<Job>));
                File.Delete(_queueFilename);
                using (TextWriter writer = new StreamWriter(_queueFilename))
                {
                    // Written as List<Job> so Application_Start can read it back with a serializer
                    // of the same type.
                    xs.Serialize(writer, Controller.Jobs);
                    writer.Close();
                }
                log.Debug("Queue Serialized");
                try
                {
                    // Join returns false when the thread is still sleeping after 1000 ms, and
                    // Abort then ends it. Exceptions from Join or Abort are swallowed so the job
                    // and configuration lists are still cleared.
                    if (!clearThread.Join(1000))
                        clearThread.Abort();
                }
                catch
                {
                    try
                    {
                        clearThread.Abort();
                    }
                    catch
                    {
                    }
                }
                clearThread = null;
                Controller.Jobs.Clear();
                Controller.TaskConfigurations.Clear();
                Controller.TaskConfigurations = null;
            }
            catch (Exception ex)
            {
                log.Error("Error on Application_OnEnd : {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Runs on clearThread. Every 30 minutes, if the machine is lightly loaded, it deletes old
        /// subdirectories under each task's InputPath and then its OutputPath, pausing 5 seconds
        /// after each folder pass.
        /// </summary>
        internal void ClearDirectories()
        {
            PerformanceCounter cpuCounter = new PerformanceCounter(
                "Processor",
                "% Processor Time",
                "_Total");
            PerformanceCounter memCounter = new PerformanceCounter("Memory", "Available MBytes");
            // The first NextValue of a rate counter such as processor time returns 0. The counters
            // are therefore read once and then left for 10 seconds, so the next reading covers a
            // real interval.
            cpuCounter.NextValue();
            memCounter.NextValue();
            Thread.Sleep(10000);
            while (processClear)
            {
                // With the defaults, 15% CPU and 512 MB free means the folders are cleaned, while
                // 25% CPU skips this round and logs instead.
                if (cpuCounter.NextValue() < maxCPUClearDirectories && memCounter.NextValue() > minMemoryClearDirectories)
                {
                    log.Info("Clearing directories.");
                    foreach (TaskConfiguration taskConfig in Controller.TaskConfigurations)
                    {
                        try
                        {
                            // Only the immediate subdirectories are examined; files lying directly
                            // in InputPath are untouched. For example, a folder last written 13
                            // hours ago exceeds 12 and is deleted recursively with its contents.
                            Directory.GetDirectories(taskConfig.InputPath).Select(x => new DirectoryInfo(x)).Where(
                                x => (DateTime.Now - x.LastWriteTime).TotalHours > maxHourClearDirectories).ToList().
                                ForEach(
                                x =>
                                    {
                                        try
                                        {
                                            x.Delete(true);
                                        }
                                        catch
                                        {
                                            // A directory that cannot be deleted is logged, and
                                            // the remaining ones are still tried.
                                            log.Warn("Unable to delete file '{0}'", x.FullName);
                                        }
                                    });

                            // The flag is checked around each 5-second pause so shutdown can
                            // interrupt between passes. The break only leaves the foreach, so the
                            // 30-minute sleep below still runs before the while condition is
                            // tested again.
                            if (!processClear)
                                break;
                            Thread.Sleep(5000);
                            if (!processClear)
                                break;
                            Directory.GetDirectories(taskConfig.OutputPath).Select(x => new DirectoryInfo(x)).Where(
                                x => (DateTime.Now - x.LastWriteTime).TotalHours > maxHourClearDirectories).ToList().
                                ForEach(
                                x =>
                                    {
                                        try
                                        {
                                            x.Delete(true);
                                        }
                                        catch
                                        {
                                            log.Warn("Unable to delete file '{0}'", x.FullName);
                                        }
                                    });
                            if (!processClear)
                                break;
                            Thread.Sleep(5000);
                            if (!processClear)
                                break;
                        }
                        catch (Exception ex)
                        {
                            // An exception such as a missing InputPath skips the rest of this
                            // task's cleanup but not the other tasks.
                            log.Warn("Unable to clear directories of task '{0}': {1}", taskConfig.Id, ex.Message);
                        }
                    }
                }
                else
                {
                    log.Info("Server load too high, directories will not be cleared.");
                }
                // Pause of 1800000 ms, which is 30 minutes, between rounds, taken whether or not
                // cleaning ran.
                Thread.Sleep(1800000);
            }
        }

        private void Application_Start(object sender, EventArgs e)
        {
            log.Debug("Application_Start");
            // Only this thread is set here; the worker and cleanup threads set their own
            // CurrentCulture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            InddControler.Current.InDesignInstanceName = ConfigurationManager.AppSettings["MelodyManager.inDesignInstanceName"];
            // A missing key gives 0.
            InddControler.Current.MaxInDesignInstances = Convert.ToInt32(ConfigurationManager.AppSettings["MelodyManager.MaxInDesignInstances"] ?? "0");
            // The list is created before the try so it exists even when building the tasks fails.
            Controller.Jobs = new List<Job>();
            try
            {
                _tasks = new List<Task>();
                // The "tasks" section is parsed by TasksHandler, which returns a
                // List<TaskConfiguration>.
                Controller.TaskConfigurations = (List<TaskConfiguration>)ConfigurationManager.GetSection("tasks");
                foreach (TaskConfiguration configuration in Controller.TaskConfigurations)
                {
                    if (configuration.Active) // Only start watcher with active task
                    {
                        // Each active configuration gets NbProcess workers, each with its own
                        // compiled plugin and ProcessId 0 to NbProcess-1. For example, NbProcess 3
                        // creates three Tasks that share the same Id and poll the Controller with
                        // it.
                        for (int i = 0; i < configuration.NbProcess; i++)
                        {
                            log.Debug("Compiling Task '{0}'", configuration.Id);
                            Task t = new Task(configuration);
                            t.ProcessId = i;
                            _tasks.Add(t);
                            log.Debug("Task '{0}' compiled", configuration.Id);
                        }
                    }
                }

                // Every task is compiled before any is started, so a script that fails to compile
                // stops startup before any worker thread runs.
                foreach (Task t in _tasks)
                {
                    log.Debug("Starting task '{0}'", t.Id);
                    t.Start();
                    log.Debug("Task '{0}' started", t.Id);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // Rethrown so a configuration or compile error makes the application start fail.
                throw ex;
            }

            _queueFilename = HttpContext.Current.Server.MapPath("~/App_Data/Queue.xml");
            if (File.Exists(_queueFilename))
            {
                log.Debug("Load queue from disk");
                XmlSerializer xs = new XmlSerializer(typeof(List<Job>));
                try
                {
                    using (TextReader reader = new StreamReader(_queueFilename))
                    {
                        // The workers started above are already running, so the list is locked
                        // while the saved jobs are added.
                        lock (Controller.Jobs)
                        {
                            Controller.Jobs.AddRange((List<Job>) xs.Deserialize(reader));
                            reader.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException(
                        "Unable to load the queue from XML file; start working with an empty list", ex);
                    // An unreadable file leaves the queue empty; the file itself is overwritten at
                    // the next Application_End.
                    Controller.Jobs = new List<Job>();
                }
            }
            RegisterRoutes();
            clearThread = new Thread(ClearDirectories);
            clearThread.CurrentCulture = CultureInfo.InvariantCulture;
            clearThread.Start();
        }

        private void RegisterRoutes()
        {
            // The Superviser and Admin services are hosted under these URL prefixes, so Admin's
            // ping is reached at Admin/ping.
            RouteTable.Routes.Add(new ServiceRoute("Superviser", new WebServiceHostFactory(), typeof(Superviser)));
            RouteTable.Routes.Add(new ServiceRoute("Admin", new WebServiceHostFactory(), typeof(Admin)));
        }
    }
}
