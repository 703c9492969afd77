using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;

namespace WelraVex.Forms
{
	/// <summary>A small modal "please wait" window with a running progress bar, shown while a task runs.</summary>
	internal class ProgressBarForm : Form
	{
		private readonly ProgressBar _progressBar;

		public ProgressBarForm()
		{
			Text = "Please wait...";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			MinimizeBox = false;
			MaximizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(300, 46);
			_progressBar = new ProgressBar
			{
				Style = ProgressBarStyle.Marquee,
				MarqueeAnimationSpeed = 30,
				Location = new Point(12, 12),
				Size = new Size(276, 22)
			};
			Controls.Add(_progressBar);
			this.ApplyTheme();
		}

		/// <summary>Shows this window modally over <paramref name="owner"/> until <paramref name="task"/> has finished (however it ends), then closes it.</summary>
		public Task ShowDialogWhileWaitingFor(Task task, IWin32Window owner)
		{
			if (task.IsCompleted)
			{
				Dispose();
				return Task.CompletedTask;
			}
			Shown += async (sender, e) =>
			{
				try
				{
					await task.ConfigureAwait(true);
				}
				catch (Exception)
				{
					// the caller reads the task's outcome itself
				}
				Close();
			};
			using (this)
			{
				ShowDialog(owner);
			}
			return Task.CompletedTask;
		}
	}
}
