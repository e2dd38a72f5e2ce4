/*
 * Declares the archive contract: extract or create a zip through 7-Zip, with optional callbacks to
 * check for cancellation, throw on it and roll back. Each call returns the tool's exit code, and
 * Progress gives a percentage during the running call.
 */
using _dordaVo.Archiver.Enums;
using System;

namespace _dordaVo.Archiver
{
    public interface IArchiveService
    {
        int Progress { get; }

        SevenZipExitCode Extract(string sourceArchiveFileName,
            string destinationDirectoryName,
            Func<bool>? isCancellationRequested,
            Action? throwIfCancellationRequestedAction,
            Action? rollbackAction);

        SevenZipExitCode Create(string sourceDirectoryName,
            string destinationArchiveFileName,
            Func<bool>? isCancellationRequested,
            Action? throwIfCancellationRequestedAction,
            Action? rollbackAction);
    }
}
