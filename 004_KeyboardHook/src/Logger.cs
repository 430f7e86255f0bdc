/*
 * Routes all log writes of this assembly to one shared Utility.Logger created under the name
 * "PPKeyHook", passing the file name and level through.
 */
using System.Windows;
using System.Windows.Interop;
using Utility;

namespace KeyboardHook
{
    internal class Logger
    {
        static readonly Utility.Logger logger = new Utility.Logger("PPKeyHook");
        static public void WriteLog(string fileName, Utility.LOG_LEVEL level, string log)
        {
            logger.WriteLog(fileName, level, log);
        }

        static public Utility.LOG_LEVEL GetLogLevel()
        {
            return logger.GetLogLevelNow();
        }
    }

}
