using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Alphaleonis.Win32.Filesystem;

namespace WelraVex.Extensions
{
    internal static class FileExtensions
    {
        // Use a safe default buffer size.
        private const int DefaultBufferSize = 4096;

        // FileOptions.Asynchronous enables async usage; SequentialScan hints sequential access.
        private const FileOptions DefaultOptions = FileOptions.Asynchronous | FileOptions.SequentialScan;

        internal static Task<string> ReadAllTextAsync(this string path)
        {
            return ReadAllTextAsync(path, Encoding.UTF8);
        }

        internal static string ReadAllText(this string path)
        {
            return ReadAllText(path, Encoding.UTF8);
        }

        private static async Task<string> ReadAllTextAsync(this string path, Encoding encoding)
        {
            // Offload the blocking helper to threadpool so this async method is true async.
            return await Task.Run(() => ReadAllText(path, encoding));
        }

        private static string ReadAllText(this string path, Encoding encoding)
        {
            // FileStream with FileOptions.Asynchronous to enable async I/O when supported.
            using (var fileStream = Alphaleonis.Win32.Filesystem.File.Open(path, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite, DefaultBufferSize, DefaultOptions))
            // Wrap in a BufferedStream to reduce system calls for buffered sequential reads.
            using (var bufferedStream = new System.IO.BufferedStream(fileStream))
            using (var streamReader = new StreamReader(bufferedStream, encoding))
            {
                string line;
                var builder = new StringBuilder();
                while ((line = streamReader.ReadLine()) != null)
                {
                    builder.AppendLine(line);
                }
                return builder.ToString();
            }
        }


        public static async Task WriteAllTextAsync(this string text, string path)
        {
            // Open with Write access using Alphaleonis and the same optimized options.
            using (var fs = Alphaleonis.Win32.Filesystem.File.Open(path, System.IO.FileMode.Create, FileAccess.Write, FileShare.Read, DefaultBufferSize, DefaultOptions))
            using (var bs = new System.IO.BufferedStream(fs, 65536))
            using (var writer = new StreamWriter(bs, Encoding.UTF8))
            {
                await writer.WriteAsync(text).ConfigureAwait(false);
            }
        }
    }
}
