using System.IO;
using System.Threading;

namespace WelraVex.Utils
{
	/// <summary>Deletes working folders (Git working copies have read-only files that Directory.Delete refuses).</summary>
	public static class DirectoryHelper
	{
		/// <summary>Deletes the folder and everything in it, clearing read-only flags first.</summary>
		public static void DeleteDirectory(string path)
		{
			if (!Directory.Exists(path))
				return;
			foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
				File.SetAttributes(file, FileAttributes.Normal);
			foreach (var dir in Directory.GetDirectories(path, "*", SearchOption.AllDirectories))
				new DirectoryInfo(dir).Attributes = FileAttributes.Normal;
			Directory.Delete(path, true);
		}

		/// <summary>Second attempt for a folder that a first delete left behind (e.g. a file was still held open): deepest entries first, retrying briefly.</summary>
		public static void DeleteDirectory2(string path)
		{
			for (var attempt = 0; attempt < 5 && Directory.Exists(path); attempt++)
			{
				try
				{
					foreach (var dir in Directory.GetDirectories(path))
						DeleteDirectory2(dir);
					foreach (var file in Directory.GetFiles(path))
					{
						File.SetAttributes(file, FileAttributes.Normal);
						File.Delete(file);
					}
					new DirectoryInfo(path).Attributes = FileAttributes.Normal;
					Directory.Delete(path, false);
				}
				catch (IOException) when (attempt < 4)
				{
					Thread.Sleep(100 * (attempt + 1));
				}
				catch (System.UnauthorizedAccessException) when (attempt < 4)
				{
					Thread.Sleep(100 * (attempt + 1));
				}
			}
		}
	}
}
