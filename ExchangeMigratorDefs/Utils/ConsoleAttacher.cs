/*
 * Gives a windowed process a console for text output. If the foreground window belongs to a cmd
 * process, the code joins that console; otherwise it creates a new one. A static flag makes
 * StartConsole and StopConsole idempotent, so repeated calls neither attach twice nor free a
 * console that was never obtained.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    /// <summary>
    /// Allows to show console
    /// </summary>
    public static class ConsoleAttacher
    {
        private const int ATTACH_PARENT_PROCESS = -1;
        static bool m_started = false;

        /// <summary>
        /// close all statements
        /// </summary>
        public static void StopConsole()
        {
            if (m_started)
            {
                FreeConsole();
                m_started = false;
            }
        }

        /// <summary>
        /// starts console
        /// </summary>
        public static void StartConsole()
        {
            if (!m_started)
            {
                // The process that owns the foreground window decides which path is taken; its id
                // is read from the window handle.
                IntPtr foregroundWindowHandle = GetForegroundWindow();
                int ProcessId;
                GetWindowThreadProcessId(foregroundWindowHandle, out ProcessId);

                Process callerProcess = Process.GetProcessById(ProcessId);
                if (callerProcess.ProcessName == "cmd")
                {
                    AttachConsole(callerProcess.Id);
                    // Writes a newline first so later output does not continue the line already
                    // showing in that console.
                    Console.WriteLine();
                }
                else
                {
                    AllocConsole();
                }
                m_started = true;
            }
        }


        [DllImport("kernel32", SetLastError = true)]
        static extern bool AllocConsole();
        [DllImport("kernel32", SetLastError = true)]
        static extern bool FreeConsole();
        [DllImport("kernel32", SetLastError = true)]
        static extern bool AttachConsole(int dwProcessId);
        [DllImport("user32")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32", SetLastError = true)]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);
    }
}
