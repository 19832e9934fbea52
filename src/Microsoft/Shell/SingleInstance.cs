/*
 * Keeps one instance of the application per user session. The first instance holds a named mutex
 * and listens on a named pipe; a later instance sends its command-line arguments down that pipe
 * and steps aside, and the first hands them to the application off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;

        /// <summary>
        /// True for the first instance, which then starts listening; a later instance sends its
        /// arguments, without the program path, to the first and gets false.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            var channelName = uniqueName + Environment.UserName;
            bool firstInstance;
            singleInstanceMutex = new Mutex(true, channelName, out firstInstance);

            if (firstInstance)
            {
                var application = (TApplication)Application.Current;
                new Thread(() => Listen(channelName, application)) { IsBackground = true }.Start();
            }
            else
            {
                SendArguments(channelName, NativeMethods.CommandLineToArgvW(Environment.CommandLine).Skip(1).ToList());
            }
            return firstInstance;
        }

        private static void Listen(string channelName, TApplication application)
        {
            while (true)
            {
                using (var pipe = new NamedPipeServerStream(channelName, PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    var args = new List<string>();
                    try
                    {
                        var reader = new BinaryReader(pipe);
                        for (var count = reader.ReadInt32(); count > 0; count--)
                        {
                            args.Add(reader.ReadString());
                        }
                    }
                    catch (IOException)
                    {
                        // The other instance went away before it had sent all its arguments.
                        continue;
                    }

                    // The application may wait for a process to exit, so the pipe is free again
                    // for the next instance meanwhile.
                    ThreadPool.QueueUserWorkItem(state => application.SignalExternalCommandLineArgs(args));
                }
            }
        }

        private static void SendArguments(string channelName, IList<string> args)
        {
            using (var pipe = new NamedPipeClientStream(".", channelName, PipeDirection.Out))
            {
                pipe.Connect(5000);
                var writer = new BinaryWriter(pipe);
                writer.Write(args.Count);
                foreach (var arg in args)
                {
                    writer.Write(arg);
                }
                writer.Flush();
            }
        }
    }
}
