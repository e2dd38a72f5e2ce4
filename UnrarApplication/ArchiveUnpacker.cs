using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using _dordaVo.Archiver;
using _dordaVo.Archiver.Enums;

namespace UnrarApplication
{
    /// <summary>
    /// A component that uses to extract archives.
    /// </summary>
    public class ArchiveUnpacker
    {
        private static ArchiveUnpacker Instance;

        /// <summary>
        /// Zip archive extension (.zip).
        /// </summary>
        public const string ZIP_FILES_EXTENSION = ".zip";

        /// <summary>
        /// Rar archive extension (.rar).
        /// </summary>
        public const string RAR_FILES_EXTENSION = ".rar";

        /// <summary>
        /// A regular expression to get a zip archive file name.
        /// </summary>
        public const string ARCHIVE_ZIP_REGULAR_PATTERN = @"\.((zip(\.\d+)?)|(z\d+)?)$";

        /// <summary>
        /// A regular expression to get a rar archive file name.
        /// </summary>
        public const string ARCHIVE_RAR_REGULAR_PATTERN = @"(?:\.part\d+)?\.rar$";

        private static List<string> supportedExtensions = new List<string> { RAR_FILES_EXTENSION, ZIP_FILES_EXTENSION };

        private readonly IArchiveService _archiveService;
        private static object lockObject = new object();

        private Func<bool> IsCancellationRequested { get; set; }
        private Action ThrowIfCancellationRequestedAction { get; set; }

        /// <summary>
        /// A singletone property to get <see cref="ArchiveUnpacker"/>.
        /// </summary>
        public static ArchiveUnpacker Default
        {
            get
            {
                if (Instance == null)
                {
                    lock(lockObject)
                    {
                        Instance = Instance ?? new ArchiveUnpacker();
                    }
                }

                return Instance;
            }
        }

        private ArchiveUnpacker()
        {
            _archiveService = new ArchiveService();
        }

        /// <summary>
        /// Unpacks archive file (.zip or .rar) into the same folder as the archive is.
        /// </summary>
        /// <param name="path">A full path to the archive file with extension.</param>
        /// <param name="showDirectory">A flag to show extraction folder after unpack process finishes.</param>
        /// <param name="isRemoveArchive">A flag to remove archive after unpack process finishes.</param>
        public void Unpack(string path, bool showDirectory = true, bool isRemoveArchive = true)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Downloaded file does not exist.");
            }

            try
            {
                var extractionDirectory = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(extractionDirectory))
                {
                    return;
                }

                var exitCode = _archiveService.Extract(path, extractionDirectory, () => IsCancellationRequested?.Invoke() == true, () => ThrowIfCancellationRequestedAction?.Invoke(), () => RemoveArchive(extractionDirectory, isRemoveArchive));
                if (exitCode == SevenZipExitCode.FATAL_ERROR)
                {
                    throw new IOException("File not found. Probably, there are some unrecognized characters in your download path. Please unpack the archive manually.");
                }

                if (exitCode == SevenZipExitCode.WARNING)
                {
                    throw new InvalidDataException($"File \"{path}\" is corrupted. Please re-download it.");
                }

                if (exitCode == SevenZipExitCode.NO_ERROR && File.Exists(path))
                {
                    if (path.Contains(RAR_FILES_EXTENSION) || path.Contains(ZIP_FILES_EXTENSION))
                    {
                        RemoveArchive(path, isRemoveArchive);
                    }
                }

                if (showDirectory && exitCode == SevenZipExitCode.NO_ERROR)
                {
                    OpenDirectory(extractionDirectory);
                }
            }
            catch (IOException)
            {
                throw;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Unpack process hass been failed.", ex);
            }
            finally
            {
                IsCancellationRequested = null;
            }
        }

        /// <summary>
        /// Allows to check if the archive is supported by the application.
        /// </summary>
        /// <param name="extension">File name extension</param>
        /// <returns></returns>
        public static bool SupportExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            return supportedExtensions.Contains(extension.ToLower());
        }

        /// <summary>
        /// Opens the extraction folder.
        /// </summary>
        /// <param name="directory">A folder to open</param>
        public static void OpenDirectory(string directory)
        {
        }

        /// <summary>
        /// Cancel the current unpacking process.
        /// </summary>
        public void CancelUnpacking()
        {
            IsCancellationRequested = () => true;
            ThrowIfCancellationRequestedAction = () => throw new OperationCanceledException();
        }

        /// <summary>
        /// Remove archive after unpack process.
        /// </summary>
        /// <param name="archivePath">A full path to the archive file with extension.</param>
        /// <param name="isRemoveArchive">A flag to remove archive process</param>
        public static void RemoveArchive(string archivePath, bool isRemoveArchive)
        {
            if (!isRemoveArchive)
            {
                return;
            }

            string extension = Path.GetExtension(archivePath);
            string archiveNameWithoutExtension = Path.GetFileNameWithoutExtension(archivePath);
            var archiveNameExtension = Path.GetExtension(archiveNameWithoutExtension);

            Regex archiveFileNamesPattern;

            if (extension == ZIP_FILES_EXTENSION || archiveNameExtension == ZIP_FILES_EXTENSION)
            {
                if (archiveNameExtension == ZIP_FILES_EXTENSION)
                {
                    archiveNameWithoutExtension = Path.GetFileNameWithoutExtension(archiveNameWithoutExtension);
                }

                archiveFileNamesPattern = new Regex("^" + Regex.Escape(archiveNameWithoutExtension) + ARCHIVE_ZIP_REGULAR_PATTERN);
            }
            else if (extension == RAR_FILES_EXTENSION)
            {

                if (archiveNameExtension.Contains(".part"))
                {
                    archiveNameWithoutExtension = Path.GetFileNameWithoutExtension(archiveNameWithoutExtension);
                }

                archiveFileNamesPattern = new Regex("^" + Regex.Escape(archiveNameWithoutExtension) + ARCHIVE_RAR_REGULAR_PATTERN);
            }
            else
            {
                return;
            }

            var files = GetFilesToRemove(archivePath, archiveFileNamesPattern);

            RemoveFiles(files);
        }

        private static IEnumerable<string> GetFilesToRemove(string archivePath, Regex regex)
        {
            if (string.IsNullOrWhiteSpace(archivePath) || regex == null)
            {
                throw new ArgumentException("The path to archive/archives can not be null or empty");
            }

            var directory = Path.GetDirectoryName(archivePath);

            var folder = new DirectoryInfo(directory);
            var allFiles = Directory.GetFiles(folder.FullName);

            var files = allFiles.Where(file => regex.IsMatch(Path.GetFileName(file)));

            return files;
        }

        private static void RemoveFiles(IEnumerable<string> files)
        {
            if (files == null)
            {
                return;
            }

            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }
    }
}
