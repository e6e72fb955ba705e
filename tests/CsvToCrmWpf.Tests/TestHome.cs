using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share the settings, the mapping folder and the CRM login: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CsvToCrmWpf.Tests
{
    internal static class TestHome
    {
        // Documents, the log and mapping folders and user.config go to a new folder, not the user's own.
        [ModuleInitializer]
        internal static void Initialize()
        {
            // A fresh folder for each run keeps files from earlier runs out.
            var home = Path.Combine(Path.GetTempPath(), "csv2crm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
            // On Unix, .NET finds the user's special folders through HOME and these XDG variables,
            // so they must be set before any test runs.
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Directory.Delete(home, true);
        }
    }
}
