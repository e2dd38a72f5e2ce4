/*
 * Runs the 7z.exe command-line tool as a hidden child process to zip a directory or unpack an
 * archive, and returns its exit code as SevenZipExitCode. Extract and Create check their paths,
 * fill a 7-Zip argument template and pass it to RunProcess. RunProcess starts the process, polls
 * the caller's cancellation check and reads standard output in chunks to update Progress. Progress
 * is reset to zero at the start of each run, so it reflects only the latest operation.
 */
using _dordaVo.Archiver.Enums;
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace _dordaVo.Archiver
{
    /// <summary>
    /// Service that provides simple methods for creating or extracting archives via 7-zip using C# Process class
    /// </summary>
    public class ArchiveService : IArchiveService
    {
        /// <summary>
        /// Create passes the archive path as {0} and the source directory as {1}; -r recurses,
        /// -v940m splits the zip into 940 MB volumes, and -bsp1 sends progress to standard output
        /// for the read loop.
        /// </summary>
        private const string PACK_COMMAND_LINE_SYNTAX_TEMPLATE = "a -tzip \"{0}\" \"{1}/*\" -r -y -v940m -bsp1";
        private const string UNPACK_COMMAND_LINE_SYNTAX_TEMPLATE = "x \"{0}\" -o\"{1}\" -aoa -y -bsp1";
        private const string APPLICATION_NAME = "7z.exe";

        /// <summary>
        /// Integer value of the 7-Zip task progress handler [0..100]%
        /// </summary>
        public int Progress { get; private set; }

        /// <summary>
        /// Captures the percentage as group 1 from 7-Zip progress text such as "42% 13 +
        /// docs/a.txt", which yields 42.
        /// </summary>
        private readonly Regex _progressRegexPattern = new Regex(@"([0-9]{1,3})%\s([0-9]{1,4})\s(-|\+)\s",
            RegexOptions.Compiled);

        /// <summary>
        /// Extract archive to specified directory
        /// Returns an 7-zip task result code packed as an SevenZipExitCode enum struct
        /// </summary>
        public SevenZipExitCode Extract(string sourceArchiveFileName,
            string destinationDirectoryName,
            Func<bool>? isCancellationRequested,
            Action? throwIfCancellationRequestedAction,
            Action? rollbackAction)
        {
            if (string.IsNullOrWhiteSpace(sourceArchiveFileName) || string.IsNullOrWhiteSpace(destinationDirectoryName))
                throw new ArgumentException("Please, provide the correct path to source archive and destination directory.");

            var arguments = string.Format(UNPACK_COMMAND_LINE_SYNTAX_TEMPLATE, sourceArchiveFileName, destinationDirectoryName);

            try
            {
                return RunProcess(arguments, isCancellationRequested, throwIfCancellationRequestedAction, rollbackAction);
            }
            catch (Exception exc)
            {
                // Every failure reaches the caller as the InnerException of an
                // ApplicationException, including an exception thrown by
                // throwIfCancellationRequestedAction or by starting 7z.exe.
                throw new ApplicationException("Extract process has been failed.", exc);
            }
        }

        /// <summary>
        /// Create archive from a specified directory
        /// Returns an 7-zip task exit code packed as an SevenZipExitCode enum struct
        /// </summary>
        public SevenZipExitCode Create(string sourceDirectoryName,
            string destinationArchiveFileName,
            Func<bool>? isCancellationRequested,
            Action? throwIfCancellationRequestedAction,
            Action? rollbackAction)
        {
            if (string.IsNullOrWhiteSpace(sourceDirectoryName) || string.IsNullOrWhiteSpace(destinationArchiveFileName))
                throw new ArgumentException("Please, provide the correct path to source archive and destination directory.");

            // Arguments are in the reverse order to Extract, because this template expects the
            // archive first and then the directory.
            var arguments = string.Format(PACK_COMMAND_LINE_SYNTAX_TEMPLATE, destinationArchiveFileName, sourceDirectoryName);

            return RunProcess(arguments, isCancellationRequested, throwIfCancellationRequestedAction, rollbackAction);
        }

        private SevenZipExitCode RunProcess(string arguments,
            Func<bool>? isCancellationRequested = null,
            Action? throwIfCancellationRequestedAction = null,
            Action? rollbackAction = null)
        {
            if (string.IsNullOrWhiteSpace(arguments))
                return SevenZipExitCode.USER_ERROR;

            var startInfo = new ProcessStartInfo
            {
                FileName = APPLICATION_NAME,
                Arguments = arguments,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };

            using var process = new Process { StartInfo = startInfo };

            Progress = 0;
            process.Start();
            // Closing input means any prompt from 7-Zip reads end of input instead of blocking; -y
            // also answers prompts with yes.
            process.StandardInput.Close();

            while (!process.HasExited)
            {
                // Rollback runs before the throw action, and the loop only leaves here if that
                // action throws; otherwise polling continues on the next pass.
                if (isCancellationRequested?.Invoke() == true)
                {
                    rollbackAction?.Invoke();
                    throwIfCancellationRequestedAction?.Invoke();
                }

                try
                {
                    var data = new byte[256];
                    var asyncReadResult = process
                        .StandardOutput
                        .BaseStream.BeginRead(data, 0, data.Length, null, null);
                    // This blocks until 7-Zip writes up to 256 bytes or closes its output, so
                    // cancellation is checked only between chunks, and a progress line split
                    // across two chunks may not match.
                    asyncReadResult.AsyncWaitHandle.WaitOne();
                    var numBytesRead = process.StandardOutput.BaseStream.EndRead(asyncReadResult);
                    var dataChunk = Encoding.UTF8.GetString(data, 0, numBytesRead);

                    // Without a match, Groups[1].Value is empty, TryParse fails and Progress keeps
                    // its previous value.
                    if (int.TryParse(_progressRegexPattern.Match(dataChunk).Groups[1].Value, out int intProgress))
                        Progress = intProgress;
                }
                catch { }
            }

            // Waits for the process to finish completely before its exit code is read.
            process.WaitForExit();

            return (SevenZipExitCode)process.ExitCode;
        }
    }
}
