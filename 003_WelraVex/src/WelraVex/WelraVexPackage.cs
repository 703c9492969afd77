using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using WelraVex.Config;

namespace WelraVex
{
	/// <summary>The add-in's entry: the package SSMS loads. Starts the add-in and registers its menus; shuts it down on close.</summary>
	[Guid("5b0e7c1d-3f2a-4e8b-9c61-2d7a4f9e0b13")]
	public sealed class WelraVexPackage : AsyncPackage
	{
		private Framework.CommandManager _commandManager;

		protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
		{
			await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
			var dte = (DTE2)await GetServiceAsync(typeof(DTE));
			Startup.RunStartupTasks(dte);
			_commandManager = CommandManagerFactory.CreateCommandManager();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_commandManager?.Dispose();
				Startup.RunShutdownTasks();
			}
			base.Dispose(disposing);
		}
	}
}
