/*
 * Checks that Logger writes each message with its level tag into the C2C-*.log files of the Log
 * working folder; Log.CloseAndFlush runs first so buffered events reach disk, and every matching
 * file is read since the name varies.
 */
using System.IO;
using System.Linq;
using Serilog;
using Serilog.Events;
using Xunit;

namespace CsvToCrmWpf.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogToFile_WritesTheMessageToTheLogFile()
        {
            Assert.True(Logger.Initialize());
            Logger.LogToFile("Row Data Uploaded. CrmId: 7");
            Logger.LogToFile("Fatal error while handling data row.", LogEventLevel.Error);
            Log.CloseAndFlush();

            var text = string.Join("\n", Directory.GetFiles(Folders.GetWorkingFolder("Log"), "C2C-*.log").Select(File.ReadAllText));
            Assert.Contains("[INF] Row Data Uploaded. CrmId: 7", text);
            Assert.Contains("[ERR] Fatal error while handling data row.", text);
        }
    }
}
