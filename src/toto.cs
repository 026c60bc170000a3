/*
 * Plugin that logs start, stop and each job, calls job.FreeInddInstance, then sleeps 20 to 29
 * seconds and returns an empty string.
 */
using System;
using NLog;


namespace MelodyManager
{
    public class toto:IPlugin
    {
        private Logger _log;
        public void OnStart(TaskConfiguration taskConfiguration, Logger logger)
        {
            // The logger argument is ignored in favour of one named toto; OnProcess and OnStop
            // need this field set here first.
            _log = LogManager.GetLogger("toto");
            try
            {
                _log.Info("toto task started");
            }
            catch (Exception e)
            {
                _log.Error("toto task not started : " + e.Message);
                throw;
            }
        }

        public string OnProcess(Job job, string inputPath, string outputPath)
        {
            var results = string.Empty;
            try
            {
                _log.Info("Treating file: " + job.File);
                try
                {
                    _log.Info("Instance InDesign: {0}", job.InDesignInstance);
                    job.FreeInddInstance();

                    //Simulate a long operation
                    var rand = new Random();
                    // Next(0, 10) yields 0 to 9, so the wait is 20000 to 29000 ms; a draw of 7
                    // gives 27000.
                    var interval = (rand.Next(0, 10) * 1000) + 20000;
                    System.Threading.Thread.Sleep(interval); 
                }
                catch (Exception e)
                {
                    _log.ErrorException("Error while treating the file: " + job.File, e);
                    throw;
                }
                _log.Info("Treated file: " + job.File);
            }
            catch (Exception e)
            {
                _log.ErrorException($"Error while treating the file {job.File}", e);
                // Rethrowing with throw keeps the stack trace; an inner failure is logged by both
                // handlers before reaching the caller.
                throw;
            }
            return results;
        }

        public void OnStop()
        {
            _log.Info("Toto task stopped");
        }
    }
}
