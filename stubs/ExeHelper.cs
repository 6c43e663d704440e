// Stand-in for the build host's plug-in API: the log and the runner of external programs.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Ixronor.Mlp
{
    public class LbaLogger
    {
        private StringBuilder content = new StringBuilder();

        private bool toConsole;

        public LbaLogger(bool toConsole)
        {
            this.toConsole = toConsole;
        }

        /// <summary>
        /// The text of every line written, errors included.
        /// </summary>
        public string LogContent
        {
            get { return this.content.ToString(); }
        }

        public void WriteLine(string line)
        {
            this.content.AppendLine(line);
            if (this.toConsole)
            {
                Console.WriteLine(line);
            }
        }

        public void WriteError(string line)
        {
            this.content.AppendLine(line);
            if (this.toConsole)
            {
                Console.Error.WriteLine(line);
            }
        }
    }

    public class ExeHelper
    {
        private string exePath;

        private LbaLogger logger;

        public ExeHelper(string exePath, LbaLogger logger)
        {
            this.exePath = exePath;
            this.logger = logger;
        }

        /// <summary>
        /// Runs the program and waits for it. Its output lines go to the logger; with logRun
        /// false, nothing else does. Success when it exits with 0.
        /// </summary>
        public LbaStatus RunExeForStatus(string arguments, string workingDirectory, bool logRun = true)
        {
            if (logRun)
            {
                this.logger.WriteLine(string.Format("Running {0} {1}", this.exePath, arguments));
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(this.exePath, arguments);
            startInfo.WorkingDirectory = workingDirectory;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                foreach (string line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    this.logger.WriteLine(line);
                }

                foreach (string line in error.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    this.logger.WriteError(line);
                }

                if (logRun)
                {
                    this.logger.WriteLine(string.Format("{0} exited with {1}", Path.GetFileName(this.exePath), process.ExitCode));
                }

                return process.ExitCode == 0 ? LbaStatus.Success : LbaStatus.Error;
            }
        }
    }
}
