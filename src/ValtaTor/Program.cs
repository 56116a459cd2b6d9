/*
 * Starts the updater window once per logon session, after waiting for an earlier updater process
 * named on the command line. Main waits for the --wait-updater-pid process, takes the
 * single-instance mutex, and passes the --bootstrap flag and the --wait-pid id to UpdaterForm.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ValtaTor
{
    internal static class Program
    {
        private const string WaitForUpdaterProcessPrefix = "--wait-updater-pid=";
        private const string SingleInstanceMutexName =
            @"Local\ValtaTor.SingleInstance.AA64EF17F82A4B16AC536F27D5854C79";

        [STAThread]
        private static void Main(string[] args)
        {
            // Waiting comes before the mutex: if the earlier process is another instance of this
            // program, it still holds that mutex, and this instance would otherwise quit at the
            // createdNew check. After 30 seconds a warning is shown and nothing starts.
            if (!WaitForProcessExit(GetProcessIdArgument(args, WaitForUpdaterProcessPrefix), 30000))
            {
                MessageBox.Show("旧的 Neobreach 更新器未能及时退出，请稍后重试。", "Neobreach 更新器",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            bool createdNew;
            using (new Mutex(true, SingleInstanceMutexName, out createdNew))
            {
                // A second instance exits silently; the first keeps the mutex until the form
                // closes and the using block ends.
                if (!createdNew) return;
                RunApplication(args);
            }
        }

        private static void RunApplication(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool bootstrap = args != null && args.Any(arg =>
                string.Equals(arg, "--bootstrap", StringComparison.OrdinalIgnoreCase));
            int waitForProcessId = GetWaitForProcessId(args);
            Application.Run(new UpdaterForm(bootstrap, waitForProcessId));
        }

        private static int GetWaitForProcessId(string[] args)
        {
            return GetProcessIdArgument(args, "--wait-pid=");
        }

        /// <summary>
        /// Returns the first argument that starts with the prefix, ignoring case, and whose rest
        /// parses as a positive int; 0 means none, which WaitForProcessExit treats as nothing to
        /// wait for.
        /// </summary>
        private static int GetProcessIdArgument(string[] args, string prefix)
        {
            if (args == null) return 0;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i] ?? string.Empty;
                int processId;
                if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(arg.Substring(prefix.Length), out processId) && processId > 0)
                {
                    return processId;
                }
            }
            return 0;
        }

        internal static bool WaitForProcessExit(int processId, int millisecondsTimeout)
        {
            // Its own id counts as exited, since waiting on itself would only run out the timeout.
            if (processId <= 0 || processId == Process.GetCurrentProcess().Id) return true;
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    return process.HasExited || process.WaitForExit(millisecondsTimeout);
                }
            }
            catch (ArgumentException)
            {
                // GetProcessById throws this when no such process is running, so a process already
                // gone counts as exited.
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }
    }
}
