/*
 * Static helpers for file-system work: existence checks, deletion, recursive attribute reset,
 * copying of files and directory trees, and a human-readable size formatter. CreateDir, CopyDir
 * and CopyFile report failure as false instead of throwing, Delete swallows only IOException, and
 * DeleteDirWithoutSelf and SetAttributesNormal let exceptions pass.
 */
using System;
using System.IO;

namespace Common
{
    public static class FileHelper
    {
        #region general file operation programs

        public static bool IsFile(string filePath)
        {
            return File.Exists(filePath);
        }

        public static bool IsDir(string dir)
        {
            return Directory.Exists(dir);
        }

        /// <summary>
        /// Takes a file or a directory path and ignores a path that is neither. The attributes are
        /// reset to Normal first, because File.Delete fails on read-only files; directories are
        /// removed recursively.
        /// </summary>
        public static void Delete(string fileOrDir)
        {
            if (IsFile(fileOrDir))
            {
                if (File.Exists(fileOrDir))
                {
                    try
                    {
                        File.SetAttributes(fileOrDir, FileAttributes.Normal);
                        File.Delete(fileOrDir);
                    }
                    catch (IOException) { }
                }
            }
            else if (IsDir(fileOrDir))
            {
                try
                {
                    Directory.Delete(fileOrDir, true);
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Empties a directory but keeps the directory itself: files go first, then each
        /// subdirectory recursively.
        /// </summary>
        public static void DeleteDirWithoutSelf(string dir)
        {
            var directory = new DirectoryInfo(dir);
            foreach (var file in directory.GetFiles()) { file.Delete(); }
            foreach (var subDirectory in directory.GetDirectories()) { subDirectory.Delete(true); }
        }

        /// <summary>
        /// Depth-first: subdirectories are handled before the files of the current directory, and
        /// directory entries keep their own attributes.
        /// </summary>
        public static void SetAttributesNormal(DirectoryInfo dir)
        {
            foreach (var subdir in dir.GetDirectories())
                SetAttributesNormal(subdir);
            foreach (var file in dir.GetFiles()) {
                file.Attributes = FileAttributes.Normal;
            }
        }

        #endregion


        /// <summary>
        /// Directory.CreateDirectory also creates missing parents and does nothing for an existing
        /// directory, so that case returns true as well.
        /// </summary>
        public static bool CreateDir(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception)
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Mirrors the whole tree, first every subdirectory and then every file, overwriting
        /// existing files; destination paths replace the source prefix, so src_dir C:\a with file
        /// C:\a\x\f.txt maps to dst_dir\x\f.txt.
        /// </summary>
        public static bool CopyDir(string src_dir, string dst_dir)
        {
            if (!Directory.Exists(src_dir)) return false;
            if (!IsDir(dst_dir) && !CreateDir(dst_dir)) return false;

            try
            {
                var directories = Directory.GetDirectories(src_dir, "*", SearchOption.AllDirectories);
                foreach (string dirPath in directories)
                {
                    Directory.CreateDirectory(dirPath.Replace(src_dir, dst_dir));
                }
                
                var filePaths = Directory.GetFiles(src_dir, "*.*", SearchOption.AllDirectories);
                foreach (string filePath in filePaths)
                {
                    File.Copy(filePath, filePath.Replace(src_dir, dst_dir), true);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the path up to and including the last slash or backslash, so "dir/sub/file.txt"
        /// gives "dir/sub/"; a path with no separator gives an empty string.
        /// </summary>
        public static string GetFileDir(string path)
        {
            var tmp = path.Split(new char[] { '\\', '/' });
            return path.Substring(0, path.Length - tmp[tmp.Length - 1].Length);
        }

        /// <summary>
        /// 非文件夹拷贝，慎用
        /// </summary>
        public static bool CopyFile(string src_path, string dst_path, bool overwrite = false)
        {
            // When overwrite is off, an existing destination counts as success and nothing is
            // copied.
            if (!overwrite && IsFile(dst_path)) return true;
            if (!File.Exists(src_path)) return false;
            var dir = GetFileDir(dst_path);
            if (!IsDir(dir) && !CreateDir(dir)) return false;

            try
            {
                File.Copy(src_path, dst_path, overwrite);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

#region Display of the general tool functions

        /// <summary>
        /// Picks the largest binary unit the size reaches and prints two decimals, so 1,572,864
        /// gives "1.50MB" and 512 gives "512.00B".
        /// </summary>
        public static string GetSizeString(long size)
        {
            if (size >= (1024 * 1024 * 1024))
            {
                double sizeGB = size / (1024.0 * 1024.0 * 1024.0);
                return string.Format("{0:0.00}", sizeGB) + "GB";
            }
            else if (size >= (1024 * 1024))
            {
                double sizeMB = size / (1024.0 * 1024.0);
                return string.Format("{0:0.00}", sizeMB) + "MB";
            }
            else if (size >= 1024)
            {
                double sizeKB = size / 1024.0;
                return string.Format("{0:0.00}", sizeKB) + "KB";
            }
            else
            {
                return size.ToString("0.00B");
            }
        }
#endregion
    }
}
