/*
 * Appends timestamped lines to per-day log files under the user's local application data folder,
 * filtered by a level stored as the DWORD value "LogLevel" under a per-application key in
 * HKEY_CURRENT_USER. The constructor first makes sure the registry holds a valid level, writing
 * LL_SUB_FUNC when it does not, and then creates the log folder. WriteLog loads the level from the
 * registry on its first call if none is cached yet. Registry and file errors are swallowed, so
 * logging never throws to callers.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace Utility
{
    /// <summary>
    /// Lower values are more severe; the four aliases share the numeric values of the LL_ names.
    /// </summary>
    public enum LOG_LEVEL
    {
        LL_SERIOUS_ERROR = 1,
        LL_SUB_FUNC,
        LL_NORMAL_LOG,
        LL_TRACE_LOG,
        ERROR = LL_SERIOUS_ERROR,
        WARN = LL_SUB_FUNC,
        INFO = LL_NORMAL_LOG,
        DEBUG = LL_TRACE_LOG
    }
    public class Logger
    {
        private readonly string SUB_KEY_PATH;
        private readonly string _logPath;
        /// <summary>
        /// Zero means no level is cached yet; WriteLevel sets it, or IsNeedWritelog loads it on
        /// first use.
        /// </summary>
        private int _log_level;
        /// <summary>
        /// Serializes file appends only among threads that share this Logger instance.
        /// </summary>
        private readonly object m_sLockFlag = new object();

        public Logger(string appName)
        {
            // The trailing backslash matters because WriteLog joins folder and file name by plain
            // concatenation.
            string LOGPATH = @"\PenPower\" + appName + @"\";

            SUB_KEY_PATH = @"SOFTWARE\SollaNo\" + appName;

            // Runs before the folder is created, so the registry default is written even if folder
            // creation fails.
            TrySetDefaultLogLevel();

            try
            {
                _logPath = GetLogPath(LOGPATH);
                if (!Directory.Exists(_logPath))
                {
                    Directory.CreateDirectory(_logPath);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

        }

        private string GetLogPath(string LOGPATH)
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + LOGPATH;
        }


        /// <summary>
        /// The date stamp goes between the base name and the extension, so "App.txt" becomes "App"
        /// + yyyyMMdd + ".txt", and a name with no extension gets ".log".
        /// </summary>
        public void WriteLog(string FileName, LOG_LEVEL level, string log)
        {
            if (!IsNeedWritelog(level)) return;

            string filename = Path.GetFileNameWithoutExtension(FileName);
            string datatime = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string ext = Path.GetExtension(FileName);
            if (string.IsNullOrEmpty(ext))
            {
                ext = ".log";
            }
            string file = _logPath + filename + datatime + ext;
            lock (m_sLockFlag)
            {
                try
                {
                    using (StreamWriter w = File.AppendText(file))
                    {
                        w.WriteLine("[{0}] ({1}) {2}",
                            DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss:fff", CultureInfo.InvariantCulture),
                            level,
                            log);
                        w.Close();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true when the level is numerically at or below the configured one; with a
        /// configured 2, ERROR (1) and WARN (2) are written and INFO (3) is dropped.
        /// </summary>
        private bool IsNeedWritelog(LOG_LEVEL iLevel)
        {
            if (_log_level == 0)
            {
                _log_level = (int)GetLogLevel();
            }
            if (iLevel > (LOG_LEVEL)_log_level)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        ///     查询Log级别
        /// </summary>
        public LOG_LEVEL GetLogLevelNow()
        {
            // Clamps the cached value into 1 to 4 without reading the registry, so it reports
            // LL_SERIOUS_ERROR while nothing is cached (0).
            if (_log_level > (int)LOG_LEVEL.LL_TRACE_LOG)
            {
                return LOG_LEVEL.LL_TRACE_LOG;
            }
            if (_log_level < (int)LOG_LEVEL.LL_SERIOUS_ERROR)
            {
                return LOG_LEVEL.LL_SERIOUS_ERROR;
            }
            return (LOG_LEVEL)_log_level;
        }

        /// <summary>
        /// A missing key or value, a value that is not a DWORD, an exception, zero, or anything
        /// outside 1 to 4 all fall back to 2 (LL_SUB_FUNC); a stored 7 also yields 2.
        /// </summary>
        private LOG_LEVEL GetLogLevel()
        {
            var level = 0;
            try
            {
                var key = Registry.CurrentUser.OpenSubKey(SUB_KEY_PATH);
                if (key != null)
                {
                    object TempLog = key.GetValue("LogLevel");
                    if (TempLog != null)
                    {
                        if (RegistryValueKind.DWord != key.GetValueKind("LogLevel"))
                        {
                            level = 0;
                        }
                        else
                        {
                            level = Convert.ToInt32(TempLog);
                        }
                    }
                    else
                    {
                        level = 0;
                    }
                    key.Close();
                    key.Dispose();
                    key = null;
                }
            }
            catch { }
            level = level == 0 ? (int)LOG_LEVEL.LL_SUB_FUNC : level;
            if (level > (int)LOG_LEVEL.LL_TRACE_LOG || level < (int)LOG_LEVEL.LL_SERIOUS_ERROR)
            {
                level = (int)LOG_LEVEL.LL_SUB_FUNC;
            }
            return (LOG_LEVEL)level;
        }

        /// <summary>
        /// Rejects levels outside 1 to 4, then opens the key for writing or creates it, and stores
        /// the value as a DWORD. The cached level changes only after the registry write succeeds.
        /// </summary>
        private bool WriteLevel(LOG_LEVEL level = LOG_LEVEL.LL_SUB_FUNC)
        {
            var iLogLevel = (int)level;
            if (iLogLevel > (int)LOG_LEVEL.LL_TRACE_LOG || iLogLevel < (int)LOG_LEVEL.LL_SERIOUS_ERROR)
            {
                return false;
            }
            try
            {
                var key = Registry.CurrentUser.OpenSubKey(SUB_KEY_PATH, true);
                if (key != null)
                {
                    key.SetValue("LogLevel", iLogLevel);
                    key.Close();
                    key.Dispose();
                    key = null;
                }
                else
                {
                    key = Registry.CurrentUser.CreateSubKey(SUB_KEY_PATH, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (key != null)
                    {
                        key.SetValue("LogLevel", iLogLevel);
                        key.Close();
                        key.Dispose();
                        key = null;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
            _log_level = iLogLevel;
            return true;
        }

        /// <summary>
        /// Leaves a valid existing DWORD untouched. A missing, non-DWORD or out-of-range value is
        /// overwritten with the default 2, which also caches it.
        /// </summary>
        private bool TrySetDefaultLogLevel()
        {
            var exist = false;
            try
            {
                var key = Registry.CurrentUser.OpenSubKey(SUB_KEY_PATH);
                if (key != null)
                {
                    object TempLog = key.GetValue("LogLevel");
                    if (TempLog != null && RegistryValueKind.DWord == key.GetValueKind("LogLevel"))
                    {
                        int level = Convert.ToInt32(TempLog);
                        if (level >= (int)LOG_LEVEL.LL_SERIOUS_ERROR && level <= (int)LOG_LEVEL.LL_TRACE_LOG)
                            exist = true;
                    }
                    key.Close();
                    key.Dispose();
                }
            }
            catch
            {
            }
            if (exist) return true;

            return WriteLevel();
        }
    }
}
