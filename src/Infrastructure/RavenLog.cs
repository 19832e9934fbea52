/*
 * Routes application messages through System.Diagnostics.Trace under three category labels, and
 * supplies a file listener that drops any message mentioning a licence.
 */
using System.Diagnostics;
using Microsoft.VisualBasic.Logging;
using System;

namespace RavenUpdater.Infrastructure
{
    public class RavenTraceListener : FileLogTraceListener
    {
        public RavenTraceListener(string fileName)
            : base(fileName)
        {
            // The log file lives next to the executable and is capped at 100,000,000 bytes. The
            // listener always adds .log to the file name, so raven_update_log.txt is written as
            // raven_update_log.log.
            BaseFileName = System.IO.Path.GetFileNameWithoutExtension(fileName);
            Location = LogFileLocation.ExecutableDirectory;
            MaxFileSize = 100000000;
        }

        public override void Write(string message, string category)
        {
            // The check lowercases the message first, so License and LICENSE are dropped too; only
            // the spelling license is matched.
            if (!message.ToLower().Contains("license"))
            {
                base.Write(message, category);
            }
        }

        public override void WriteLine(string message, string category)
        {
            if (!message.ToLower().Contains("license"))
            {
                base.WriteLine(message, category);
            }
        }
    }

    public static class RavenLog
    {
        public static void Error(string message)
        {
            Trace.WriteLine(message, "Main-Error:");
        }

        public static void Info(string message)
        {
            Trace.WriteLine(message, "Main-Info");
        }

        public static void Warning(string message)
        {
            Trace.WriteLine(message, "Main-Warning");
        }
    }
}
