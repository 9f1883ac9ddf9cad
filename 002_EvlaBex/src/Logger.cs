/*
 * Appends timestamped, level-tagged lines to a per-day text file in the folder taken from
 * LoginSettings.LoggingLocation. The constructor fixes the level threshold once. Each public LogX
 * method passes a fixed level to Log, which drops messages above the threshold, gets the current
 * day's file from GetLogFileName, and opens, appends and closes that file for every line.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace EvlaBex
{
    public class Logger
    {
        /// <summary>
        /// Indexed by level. Slot 0 is blank because level 0 means logging is off and never reaches
        /// a write.
        /// </summary>
        readonly private string[] LogLevels = { "", "ERROR", "INFO", "DEBUG", "TRACE" };
        readonly private string logLocation;
        readonly private int logLevel;
        const string DEFAULT_LOG_LOCATION = @"C:\Users\Public\Documents\AuthControlCredentialProvider";
        const string LOG_FILE_NAME = @"\CydaLixCP.";
        const string AD_HOC_LOG_FILE_NAME = @"\CydaLixCP.log";
        DateTime currentDay;
        string logFile;

        public Logger(LoginSettings settings)
        {
            // Without settings, or with an empty location (checked below), the threshold is 0. Log
            // then writes nothing, since every level is at least 1.
            if(settings == null)
            {
                logLevel = 0;
                logLocation = "";
            }
            else
            {
                logLocation = settings.LoggingLocation;
                // A LoggingLevel that is not integer text makes int.Parse throw out of the
                // constructor.
                logLevel = int.Parse(settings.LoggingLevel);
            }
            if (string.IsNullOrEmpty(logLocation))
            {
                logLevel = 0;
            }
        }

        /// <summary>
        /// With threshold 2, ERROR (1) and INFO (2) lines are written and DEBUG (3) and TRACE (4)
        /// are dropped. methodName is filled in by the compiler from the direct caller, so each
        /// line names the LogX wrapper.
        /// </summary>
        void Log(int level, string message, [CallerMemberName] string methodName="")
        {
            if(level <= logLevel)
            {
                var filename = GetLogFileName(logLocation);
                if (!string.IsNullOrEmpty(filename))
                {
                    try
                    {
                        // Appends to the file and closes it on each call. Only IOException is
                        // caught, and a write that fails that way is dropped without notice.
                        using (var sw = new StreamWriter(filename, true))
                        {
                            sw.WriteLine(GenLogTime() + " " + LogLevels[level] + " " + methodName + " " + message);
                        }
                    }
                    catch (System.IO.IOException) { }
                }
            }
        }

        public void LogTrace(string message)
        {
            Log(4, message);
        }
        public void LogDebug(string message)
        {
            Log(3, message);
        }
        public void LogInfo(string message)
        {
            Log(2, message);
        }
        public void LogError(string message)
        {
            Log(1, message);
        }

        private string GetLogFileName(string logFolder)
        {
            if (string.IsNullOrEmpty(logFolder))
            {
                return null;

            }
            // A folder other than logLocation gets the fixed undated file name; logLocation itself
            // gets the dated one.
            if (string.Compare(logFolder, logLocation, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return logFolder + AD_HOC_LOG_FILE_NAME;
            }
            var now = DateTime.Today;
            // currentDay starts as default(DateTime), so the first call builds the name. After
            // that it is rebuilt only when the date changes, giving logLocation +
            // "\CydaLixCP.yyyyMMdd.log".
            if (now != currentDay)
            {
                currentDay = now;
                logFile = $"{logLocation}{LOG_FILE_NAME}{now.Year:D4}{now.Month:D2}{now.Day:D2}.log";
            }
            return logFile;

        }

        private string GenLogTime()
        {
            var now = DateTime.Now;
            // Local time to the second, in yyyy-MM-dd HH:mm:ss form.
            return $"{now.Year:D4}-{now.Month:D2}-{now.Day:D2} {now.Hour:D2}:{now.Minute:D2}:{now.Second:D2}";
        }
    }
}
