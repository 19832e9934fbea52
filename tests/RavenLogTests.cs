/*
 * Routes RavenLog messages through a file trace listener in a throwaway folder, then reads the
 * file back to check that licence messages are dropped and other messages are written with their
 * prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.VisualBasic.Logging;
using RavenUpdater.Infrastructure;
using Xunit;

namespace RavenUpdater.Tests
{
    public class RavenLogTests
    {
        [Fact]
        public void MessagesMentioningLicenseInAnyCaseAreDroppedAndOthersWritten()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // The listener is named with .txt, but the check below reads a file ending in .log.
            var listener = new RavenTraceListener("raven_update_log.txt")
            {
                Location = LogFileLocation.Custom,
                CustomLocation = folder
            };
            Trace.Listeners.Add(listener);
            try
            {
                RavenLog.Error("License check failed");
                RavenLog.Warning("the LICENSE has expired");
                RavenLog.Info("Startup at: today");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                // Closing writes out what the listener buffered, so the file is complete before it
                // is read.
                listener.Close();
            }

            var log = File.ReadAllText(Path.Combine(folder, "raven_update_log.log"));
            Assert.Contains("Main-Info: Startup at: today", log);
            // Matching "icense" without regard to case catches both "License" and "LICENSE".
            Assert.DoesNotContain("icense", log, StringComparison.OrdinalIgnoreCase);
        }
    }
}
