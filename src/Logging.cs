/*
 * Sets up the process-wide Serilog logger to write a daily rolling file, using a folder and
 * minimum level read from the registry values LogFolder and MinimumLogLevel, with the temp folder
 * and Information as fallbacks. Common's static constructor runs it, so these settings are read
 * once per process and later registry changes take effect only in a new process.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Sinks.File;

namespace Minobex.SFTPDestination
{
    public class Logging
    {
        private static readonly string DEFAULT_LOG_LEVEL = "Information";
        private static readonly string DEFAULT_LOG_PATH = Path.GetTempPath();

        public static void SetupLogging()
        {
            string logPath = GetLogFolderPath();
            string logLevelString = GetMinimumLogLevel();

            if (!string.IsNullOrWhiteSpace(logPath))
            {
                Serilog.Events.LogEventLevel logLevel;
                try
                {
                    // Enum.Parse is case-sensitive but also accepts numbers: "Debug" or "1" give
                    // Debug, while "debug" throws and falls back to Information.
                    logLevel = (Serilog.Events.LogEventLevel)Enum.Parse(typeof(Serilog.Events.LogEventLevel), logLevelString);
                }
                catch (Exception)
                {
                    logLevel = Serilog.Events.LogEventLevel.Information;
                }

                string template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff}\t[{Level}]\t{Message}{NewLine}{Exception}";
                // The file name gets a date added for each day, e.g.
                // Minobex.SFTPDestination_20240101.log, because of the daily RollingInterval.
                // Each file is capped at 1 GiB, writes are shared, and 31 files are kept.
                Log.Logger = new LoggerConfiguration().MinimumLevel.Is(logLevel)
                                     .WriteTo.File(
                                            Path.Combine(logPath, "Minobex.SFTPDestination_.log"),
                                            Serilog.Events.LogEventLevel.Verbose, // Log everything, let the logger configuration control the stuff we actually care about
                                            template,
                                            null,
                                            (long?)1024 * 1024 * 1024, // 1Gb
                                            null,
                                            false,
                                            true,
                                            null,
                                            RollingInterval.Day,
                                            false,
                                            31
                                     ).CreateLogger();
            }
        }

        private static string GetMinimumLogLevel()
        {
            // The text is returned unchecked; SetupLogging parses it and falls back when parsing
            // fails.
            string logLevel = Common.GetRegistryKey("MinimumLogLevel");
            if (!string.IsNullOrWhiteSpace(logLevel))
            {
                return logLevel;
            }
            return DEFAULT_LOG_LEVEL;
        }

        public static string GetLogFolderPath()
        {
            // A registry read that fails yields null here, so a missing key and a missing value
            // both fall back to the temp folder.
            string logPath = Common.GetRegistryKey("LogFolder");
            if (!string.IsNullOrWhiteSpace(logPath))
            {
                return logPath;
            }
            return DEFAULT_LOG_PATH;
        }
    }
}
