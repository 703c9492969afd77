#nullable enable

using System;
using System.Drawing;
using System.Runtime.InteropServices;
using WelraVex.Extensions;
using WelraVex.VCS;

namespace WelraVex.Forms;

internal partial class HistoryFormModel
{
	public record FileEntry
	{
		public CommitOperation_Type Operation { get; init; }
		public String Path { get; init; }

		/// <summary>
		/// After reading history we find the paths are absolute, and for some repo types we need
		/// them that way. However, the original path is also kept for presentation.
		/// </summary>
		public String repoRelativePath;

		/// <summary>
		/// Set when the file is a rename, to allow checking the content of the old file
		/// </summary>
		public String oldRepoRelativePath;

		private bool _isNonPrimary;

		public FileEntry(CommitOperation_Type operation, string repoRelativePath, string displayPath)
		{
			Operation = operation;
			this.repoRelativePath = repoRelativePath;
			this.Path = displayPath;
		}

		public Color GetColor()
		{
			if (_isNonPrimary) return Color.Gray.ApplyTheme();

			return Operation switch
			{
				CommitOperation_Type.Add => Color.Purple.ApplyTheme(),
				CommitOperation_Type.Modify => Color.Blue.ApplyTheme(),
				CommitOperation_Type.Delete => Color.Red.ApplyTheme(),
				CommitOperation_Type.Rename => Color.DarkCyan.ApplyTheme(),
				_ => Color.Black.ApplyTheme(),
			};
		}

		public void MarkNonPrimary()
		{
			_isNonPrimary = true;
		}
		public bool IsPrimary()
		{
			return !_isNonPrimary;
		}
	}
}
