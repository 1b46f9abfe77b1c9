using System.IO;

namespace ZalvoVel.IO.FileSystem
{
    public static class DirectoryEx
    {
        /// <summary>
        /// Copies the folder's files and subfolders into destination (created if missing),
        /// overwriting files of the same name.
        /// </summary>
        public static void CopyTo(string sourceDirectory, string destinationDirectory)
        {
            Directory.CreateDirectory(destinationDirectory);
            foreach (string file in Directory.GetFiles(sourceDirectory))
            {
                File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)), true);
            }
            foreach (string directory in Directory.GetDirectories(sourceDirectory))
            {
                CopyTo(directory, Path.Combine(destinationDirectory, Path.GetFileName(directory)));
            }
        }

        public static void CopyTo(this DirectoryInfo directory, string destinationDirectory)
        {
            CopyTo(directory.FullName, destinationDirectory);
        }

        /// <summary>
        /// Deletes everything inside the folder but keeps the folder.
        /// </summary>
        public static void DeleteContents(string directory)
        {
            DirectoryInfo info = new DirectoryInfo(directory);
            if (!info.Exists)
            {
                return;
            }
            foreach (FileInfo file in info.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
                file.Delete();
            }
            foreach (DirectoryInfo subdirectory in info.GetDirectories())
            {
                subdirectory.Delete(true);
            }
        }

        /// <summary>
        /// Free bytes available to the user on the drive holding the path.
        /// </summary>
        public static long GetFreeDiskSpace(string path)
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
        }
    }

    /// <summary>
    /// New folders and files under the user's temporary folder.
    /// </summary>
    public static class TempDirectory
    {
        public static string CreateDirectory()
        {
            return Directory.CreateTempSubdirectory("zv").FullName;
        }

        /// <summary>
        /// Writes content to a file of that name in a new temporary folder; returns its path.
        /// </summary>
        public static string CreateFile(string fileName, byte[] content)
        {
            string path = Path.Combine(CreateDirectory(), fileName);
            File.WriteAllBytes(path, content ?? new byte[0]);
            return path;
        }
    }
}
