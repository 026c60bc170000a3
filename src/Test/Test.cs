/*
 * Provides a sample IPlugin. OnStart keeps the logger and resets a counter; OnProcess counts a
 * MyTest value up from that counter to 100000, logging each step, and returns the final value as
 * the job content; OnStop only logs. MyTest is a disposable counter with a finalizer, following
 * the Dispose(bool) pattern.
 */
using System;
using NLog;

namespace MelodyManager.Test
{
    public class Test : IPlugin
    {
        private int _counter;
        private Logger _log;

        public void OnStart(TaskConfiguration taskConfiguration, Logger logger)
        {
            _log = logger;
            _counter = 0;
            _log.Info("Process started");
        }

        public string OnProcess(Job job, string inputPath, string outputPath)
        {
            _log.Info("Processing");
            string ret = "null";
            try
            {
                // _counter is only ever set to 0, so the loop runs 100000 times and the method
                // returns "100000".
                using (MyTest myTest = new MyTest(_log, _counter))
                {
                    while (myTest.GetValue() < 100000)
                    {
                        _log.Info("My counter is {0}", myTest.ToString());
                        myTest.IncrementValue();
                    }
                    ret = myTest.ToString();
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("CATCH ERROR", ex);
                // Rethrown so Task records the job with status "error".
                throw;
            }
            finally
            {
                // This runs on every call, on success as well as failure, and logs at error level.
                _log.Error("FINALLY ERROR");
            }
            _log.Info("Processed");
            return ret;
        }

        public void OnStop()
        {
            _log.Info("Process stopped");
        }
    }

    public class MyTest: IDisposable
    {
        private bool _isDisposed;
        private Logger _log;
        private int _value;

        public MyTest(Logger logger, int value)
        {
            // A null logger falls back to a logger named after this class.
            _log = logger ?? LogManager.GetLogger("MelodyManager.MyTest");
            _value = value;
        }

        ~MyTest()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            // Dispose does not suppress finalization. The finalizer later calls Dispose(false),
            // finds _isDisposed already true, and logs nothing more.
            if (!_isDisposed)
            {
                if (disposing) {
                    _log.Info("Dispose managed objects of MyTest");
                }
                _log.Info("Dispose objects of MyTest");
            }
            _isDisposed = true;
        }

        public void IncrementValue()
        {
            _value++;
        }

        public int GetValue()
        {
            return _value;
        }

        public string ToString()
        {
            return _value.ToString();
        }
    }
}
