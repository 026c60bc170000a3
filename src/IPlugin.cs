/*
 * Plugin contract with start (task settings, logger), per-job process returning a string, and stop
 * hooks.
 */
using NLog;

namespace MelodyManager
{
    internal enum NETLanguage
    {
        CSharp,
        VBNet
    }


    public interface IPlugin
    {
        void OnStart(TaskConfiguration taskConfiguration, Logger logger);
        string OnProcess(Job job, string inputPath, string outputPath);
        void OnStop();
    }
}
