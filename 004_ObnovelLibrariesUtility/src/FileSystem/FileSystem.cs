/*
 * Wraps System.IO operations for copying, deleting and measuring files and directories.
 * CopyDirectory walks the source tree recursively, creates the target tree and overwrites existing
 * files. It raises the static Progress event as each file or subdirectory finishes. Progress is
 * shared by all callers and counts per directory, so a subscriber sees a new count start for each
 * nested directory.
 */
using System;
using System.IO;
using System.Linq;

namespace Obnovel.Libraries.Utility.FileSystem {
    public static class FileSystem {
        /// <summary>
        /// Starts with an empty delegate, so raising the event works with no subscribers. The
        /// sender passed is null.
        /// </summary>
        public static event ProgressEventHandler Progress = delegate { };

        public static void CopyDirectory(string sourceDirectory, string targetDirectory) {
            DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
            DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);

            CopyAll(diSource, diTarget);
        }

        private static void CopyAll(DirectoryInfo source, DirectoryInfo target) {
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            FileInfo[] files = source.GetFiles();
            DirectoryInfo[] subDirs = source.GetDirectories();
            // Each subdirectory counts as one item and is reported only after its whole subtree is
            // copied; for example, 3 files and 2 folders give a total of 5.
            int nTotalItemsInDirectory = files.Length + subDirs.Length;
            int nItemsDone = 0;

            // Notify progress
            Progress?.Invoke(null, new ProgressEventArgs(nItemsDone, nTotalItemsInDirectory));

            foreach (FileInfo fi in files) {
                // A file with the same name in the target is overwritten.
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
                Progress?.Invoke(null, new ProgressEventArgs(++nItemsDone, nTotalItemsInDirectory));
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in subDirs) {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
                Progress?.Invoke(null, new ProgressEventArgs(++nItemsDone, nTotalItemsInDirectory));
            }
        }

        public static void DeleteFile(string i_filePath) {
            File.Delete(i_filePath);
        }

        public static void DeleteDirectory(string i_directoryPath) {
            // The delete is recursive, so the directory's contents are removed along with it.
            Directory.Delete(i_directoryPath, true);
        }

        public static long GetDirectorySize(string i_directoryPath, bool i_recursive) {
            if (!Directory.Exists(i_directoryPath)) {
                // A missing directory measures 0 instead of throwing.
                return 0;
            }

            var files = Directory.EnumerateFiles(i_directoryPath, "*.*",
                i_recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

            // Sums file lengths in bytes; directories themselves add nothing.
            return files.Sum(file => GetFileSize(file));
        }

        public static long GetFileSize(string i_filePath) {
            return new FileInfo(i_filePath).Length;
        }
    }
}
