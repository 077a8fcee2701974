/*
 * Helpers for the file system: emptying a folder while keeping the folder itself, and turning a
 * path into an absolute one.
 */
using System;
using System.IO;

namespace iPrntRenderer
{
    public class FileUtil
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(FileUtil));

        /// <summary>
        /// Deletes the files and sub-folders inside dir; dir itself stays. Each failure is logged and skipped.
        /// </summary>
        public static void DeleteFilesFromDirectory(string dir)
        {
            // The outer catch covers failures to list the folder, which are logged as errors;
            // per-item failures inside are only warnings, so the rest of the folder is still
            // cleaned.
            try
            {
                if (!Directory.Exists(dir))
                    return;
                foreach (string file in Directory.GetFiles(dir))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        log.Warn("DeleteFilesFromDirectory: unable to delete file {0}: {1}", file, e.Message);
                    }
                }
                // Subfolders are deleted recursively, after the files at the top level.
                foreach (string subDir in Directory.GetDirectories(dir))
                {
                    try
                    {
                        Directory.Delete(subDir, true);
                    }
                    catch (Exception e)
                    {
                        log.Warn("DeleteFilesFromDirectory: unable to delete folder {0}: {1}", subDir, e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("DeleteFilesFromDirectory: unable to clean {0}: {1}", dir, e.Message);
            }
        }

        /// <summary>
        /// A relative path is resolved against the current working directory. Unlike the method
        /// above, this one lets exceptions reach the caller.
        /// </summary>
        public static string getCompletePath(string path)
        {
            return Path.GetFullPath(path);
        }
    }
}
