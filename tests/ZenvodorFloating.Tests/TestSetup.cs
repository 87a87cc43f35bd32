using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// AppEnvironment, AppSettings, AuthSession and ReceiptStore keep static state, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenvodorFloating.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Runs before any test touches AppSettings or AuthSession, whose static paths are fixed on
        /// first use: ApplicationData is XDG_CONFIG_HOME here, pointed at a fresh temp folder.
        /// </summary>
        [ModuleInitializer]
        internal static void PointAppDataAtTemp()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zenvodor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }
    }
}
