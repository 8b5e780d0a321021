// Runs an external program (e.g. npm for the local file-parser) and returns what it wrote.
using System.Diagnostics;

namespace MiriLia.NsUtility
{
    public static partial class Facility
    {
        /// <summary>
        /// Starts fileName with arguments in workingDirectory. With waitForExit the call blocks until
        /// the program ends and returns its standard output (standard error appended); otherwise it
        /// returns an empty string at once. A missing working directory throws
        /// DirectoryNotFoundException; a non-zero exit code throws InvalidOperationException.
        /// </summary>
        public static string ShellExecute(string fileName, string arguments, string workingDirectory,
                                          bool waitForExit, bool useShellExecute, bool createNoWindow)
        {
            if (!string.IsNullOrEmpty(workingDirectory) && !Directory.Exists(workingDirectory))
                throw new DirectoryNotFoundException($"Working directory not found: {workingDirectory}");

            var psi = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = useShellExecute,
                CreateNoWindow = createNoWindow,
                RedirectStandardOutput = !useShellExecute && waitForExit,
                RedirectStandardError = !useShellExecute && waitForExit,
            };
            using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Cannot start {fileName}");
            if (!waitForExit)
                return string.Empty;

            string output = string.Empty;
            if (psi.RedirectStandardOutput)
            {
                var errTask = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                output += errTask.Result;
            }
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{fileName} {arguments} exited with code {process.ExitCode}: {output}");
            return output;
        }
    }
}
