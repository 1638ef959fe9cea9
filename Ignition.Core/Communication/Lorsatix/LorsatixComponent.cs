namespace Ignition.Core.Communication.Lorsatix
{
    using Ionic.Zip;
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    ///     Base persistable class that other remote device component messages should inherit from.
    /// </summary>
    public class LorsatixComponent
    {
        //  This buffer size helps with large file transfers.
        public const uint FILE_BUFFER_LENGTH = 25000;

        /// <summary>
        /// Gets the specified binary file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// A file loaded into a byte array.
        /// </returns>
        public static async Task<byte[]> ReadBinaryFile(string path)
        {
            return await Task.Run(() =>
            {
                byte[] file = null;

                if (File.Exists(path))
                {
                    file = File.ReadAllBytes(path);
                }

                return file;
            });
        }

        /// <summary>
        /// Reads a folder into a file comprised of all the contents of the directory in a usable
        /// stream
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="fileSpec"></param>
        /// <returns></returns>
        public static async Task<byte[]> ReadFolder(string basePath, string fileSpec)
        {
            return await Task.Run(() =>
            {
                byte[] file = null;

                using (var ms = new MemoryStream())
                {
                    using (var zip = new ZipFile())
                    {
                        foreach (var spec in fileSpec.Split(','))
                        {
                            string targetPath = Path.Combine(basePath, spec);
                            if (Directory.Exists(targetPath))
                            {
                                zip.AddDirectory(targetPath, "/" + spec);
                            }
                            else if (File.Exists(targetPath))
                            {
                                zip.AddFile(targetPath, Path.GetDirectoryName(spec));
                            }
                        }

                        zip.Save(ms);
                    }

                    file = ms.ToArray();
                }

                return file;
            });
        }

        /// <summary>
        /// Gets the specified file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// A text file loaded into a string.
        /// </returns>
        public static async Task<string> ReadTextFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            return await Task.Run(() =>
            {
                return File.ReadAllText(path);
            });
        }

        /// <summary>
        /// Creates a new folder.
        /// </summary>
        /// <param name="path">The path.</param>
        public static async Task NewFolder(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Deletes an item.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The number of files deleted. 0 if path originally nonexistent.</returns>
        public static async Task<int> DeleteItem(string path, bool isFile = true)
        {
            return await Task.Run(() =>
            {
                int filesDeleted = 0;

                //  Handle deleting a file
                if (isFile)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        filesDeleted++;
                    }
                }
                //  Handle deleting a directory
                else
                {
                    if (Directory.Exists(path))
                    {
                        //  Check how many files are within that directory to return to calling logger
                        filesDeleted = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).Count();
                        Directory.Delete(path, true);
                    }
                }
                return filesDeleted;
            });
        }

        /// <summary>
        /// Transfer a file over
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="path">The path.</param>
        public static async Task WriteFile(byte[] file, string path)
        {
            await Task.Run(() =>
            {
                var dir = Path.GetDirectoryName(path);
                if (dir != null && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllBytes(path, file);
            });
        }

        /// <summary>
        ///   Copies one stream to another. Does not close either stream(caller must do so).
        /// </summary>
        /// <param name="source"> </param>
        /// <param name="target"> </param>
        /// <param name="totalSize"> </param>
        /// <param name="progressHandler"> </param>
        public static void StreamTransfer(Stream source, BinaryWriter target, long totalSize = 0, Action<int> progressHandler = null)
        {
            byte[] buffer = new byte[4096 * 16];
            int read = 0;
            double totalRead = 0;
            double percent;
            double fTotalSize = totalSize;

            do
            {
                if(progressHandler != null)
                {
                    percent = (totalRead / fTotalSize) * 100;
                    progressHandler((int)percent);
                }

                read = source.Read(buffer, 0, buffer.Length);
                if (read > 0)
                {
                    target.Write(buffer, 0, read);
                }

                totalRead += read;
            }
            while (read > 0);

            if (progressHandler != null)
            {
                progressHandler(100);
            }
        }

        /// <summary>
        /// Copies a stream to the targeted path.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public static async Task WriteStream(Stream file, string path)
        {
            await Task.Run(() =>
            {
                var dir = Path.GetDirectoryName(path);
                if (dir != null && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using (var fileStream = File.Create(path, 4096 * 16, FileOptions.None))
                using (var binaryWriter = new BinaryWriter(fileStream))
                {
                    StreamTransfer(file, binaryWriter);
                }
            });
        }

        /// <summary>
        /// Writes a stream to a file with progress return
        /// </summary>
        /// <param name="source"></param>
        /// <param name="path"></param>
        /// <param name="percentCompleteCallback"></param>
        /// <returns></returns>
        public static async Task WriteFile(Stream source, string path, Action<int> percentCompleteCallback)
        {
            await Task.Run(() =>
            {
                string directoryName = Path.GetDirectoryName(path);
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                long totalBytes = source.Length;
                source.Seek(0, SeekOrigin.Begin);

                byte[] buffer = new byte[FILE_BUFFER_LENGTH];
                int read;
                int progress = 0;
                using (FileStream fileStream = new FileStream(path, FileMode.Create))
                {
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileStream.Write(buffer, 0, read);
                        progress += read;
                        percentCompleteCallback((int)(100f * ((float)progress / totalBytes)));
                    }

                    fileStream.Flush();
                    fileStream.Close();
                }
            });
        }
    }
}
