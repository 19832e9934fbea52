/*
 * Splits a command-line string into arguments with the Windows shell parser, and declares a
 * delegate shape for window message handlers.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Shell
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        static extern IntPtr _LocalFree(IntPtr hMem);

        /// <summary>
        /// The shell returns one block holding an array of string pointers, so each pointer is
        /// copied into a managed string before the block is freed.
        /// </summary>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            var argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;

                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                var result = new string[numArgs];

                for (int i = 0; i < numArgs; i++)
                {
                    // Entry i sits at i times the pointer size, so in a 64-bit process the third
                    // argument is read at offset 16.
                    IntPtr p = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(p);
                }

                return result;
            }
            finally
            {
                // The finally block frees the block even when copying throws.
                _LocalFree(argv);
            }
        }

        /// <summary>
        /// Matches a window message hook: it receives the message and its two parameters and
        /// reports through handled whether it dealt with the message.
        /// </summary>
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
