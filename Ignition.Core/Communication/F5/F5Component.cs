using Ionic.Zip;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Ignition.Core.Communication.F5
{
    public class F5Component
    {
        /// <summary>
        /// Reads a binary file from disk and returns it as a byte array
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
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
        /// Reads the binary contents of a folder, compresses it to a zip file, and returns the byte serialization of that zip.
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="fileSpec">a comma seperated list of direcories and/or files</param>
        /// <returns></returns>
        public static async Task<byte[]> ReadFolder(string basePath, string fileSpec)
        {
            return await Task.Run(() =>
            {
                byte[] result = null;
                using (var stream = new MemoryStream())
                {
                    using (var zipFile = new ZipFile())
                    {
                        var fileSpecs = fileSpec.Split(',');
                        foreach(var item in fileSpecs) {
                            var relativePath = Path.Combine(basePath, item);
                            if(Directory.Exists(relativePath)) {
                                zipFile.AddDirectory(relativePath);
                            } else if(File.Exists(relativePath)) {
                                zipFile.AddFile(relativePath, "");
                            }
                        }
                        zipFile.Save(stream);
                    }
                    result = stream.ToArray();
                }
                return result;
            });
        }

        /// <summary>
        /// Reads a text file from disk and returns it as a string
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static async Task<string> ReadTextFile(string path)
        {
            if (!File.Exists(path)) return null;
            return await Task.Run<string>(() =>
            {
                return File.ReadAllText(path);
            });
        }

        /// <summary>
        /// Writes a file to disk
        /// Creates the directory if it does not exist.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static async Task WriteFile(byte[] file, string path)
        {
            await Task.Run(() =>
            {
                var dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllBytes(path, file);
            });
            return;
        }

        /// <summary>
        /// Deletes a file or directory from disk, including all contents.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="isFile">
        /// if this is a file, set this to <code>true</code>
        /// otherwise, it is assumed to be a directory
        /// </param>
        /// <returns></returns>
        public static async Task<int> DeleteItem(string path, bool isFile = true)
        {
            return await Task.Run(() =>
            {
                var filesDeleted = 0;
                if (isFile)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        filesDeleted++;
                    }
                }
                else
                {
                    if (Directory.Exists(path))
                    {
                        filesDeleted = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).Count();
                        Directory.Delete(path, true);
                    }
                }
                return filesDeleted;
            });
        }
    }
}
