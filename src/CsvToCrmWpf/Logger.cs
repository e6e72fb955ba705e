/*
 * Replaces Serilog's static logger with one that writes to a file in the Log working folder, and
 * forwards messages to it at a chosen level. Initialize must run before LogToFile, or messages go
 * to whatever logger Serilog already holds. The file name carries the creation time to the minute,
 * so each start gets its own file unless two starts fall in the same minute.
 */
using System;
using Serilog;
using Serilog.Core;

namespace CsvToCrmWpf
{
    public static class Logger
    {
        public static bool Initialize()
        {
            try
            {
                Log.Logger = CreateLogger();
                return true;
            }
            catch (Exception e)
            {
                // Log.Logger was not replaced, so this error goes to the logger that was set
                // before.
                Log.Error("Initializing Serilog failed => " + e.Message);
                return false;
            }
            
        }

        public static ILogger CreateLogger()
        {

            var date = DateTime.Now.ToString("yyyy-MM-dd-HH-mm");
            var folder = Folders.GetWorkingFolder("Log");

            // The size cap is 1024*1000*10 = 10,240,000 bytes, and the Debug minimum means Verbose
            // messages sent through LogToFile are dropped.
            return new LoggerConfiguration()
                .WriteTo.File($"{folder}/C2C-{date}.log",
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1000 * 10,
                    retainedFileCountLimit: 60)
                .MinimumLevel.Debug()
                .CreateLogger();

        }

        public static void LogToFile(string message, Serilog.Events.LogEventLevel logEventLevel = Serilog.Events.LogEventLevel.Information)
        {
            switch (logEventLevel)
            {
                case Serilog.Events.LogEventLevel.Verbose:
                    Log.Verbose(message);
                    break;
                case Serilog.Events.LogEventLevel.Debug:
                    Log.Debug(message);
                    break;
                case Serilog.Events.LogEventLevel.Information:
                    Log.Information(message);
                    break;
                case Serilog.Events.LogEventLevel.Warning:
                    Log.Warning(message);
                    break;
                case Serilog.Events.LogEventLevel.Error:
                    Log.Error(message);
                    break;
                case Serilog.Events.LogEventLevel.Fatal:
                    Log.Fatal(message);
                    break;
            }
        }
    }
}
