// Stand-in for the Visual Studio shell pieces the add-in uses (Microsoft.VisualStudio.Shell: ThreadHelper, AsyncPackage;
// Microsoft.VisualStudio.Shell.Interop). The served Microsoft.VisualStudio.Shell.15.0 calls COM outside Visual Studio,
// so this hands the threading to Microsoft.VisualStudio.Threading's JoinableTaskContext/JoinableTaskFactory.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
	/// <summary>The host's main (UI) thread.</summary>
	public static class ThreadHelper
	{
		private static JoinableTaskContext _context;

		/// <summary>The main thread's context; made on first use from the calling thread (the package load runs on the UI thread).</summary>
		public static JoinableTaskContext JoinableTaskContext
		{
			get => LazyInitializer.EnsureInitialized(ref _context, () => new JoinableTaskContext());
			set => _context = value;
		}

		public static JoinableTaskFactory JoinableTaskFactory => JoinableTaskContext.Factory;

		public static bool CheckAccess() => JoinableTaskContext.IsOnMainThread;

		public static void ThrowIfNotOnUIThread(string callerMemberName = "")
		{
			if (!CheckAccess())
				throw new InvalidOperationException($"{callerMemberName} must be called on the UI thread.");
		}
	}

	/// <summary>Progress of a package load.</summary>
	public class ServiceProgressData
	{
		public ServiceProgressData(string waitMessage) { WaitMessage = waitMessage; }
		public string WaitMessage { get; }
	}

	/// <summary>Base class of a package the host loads in the background.</summary>
	public abstract class AsyncPackage : IServiceProvider, IDisposable
	{
		private IServiceProvider _site;

		public JoinableTaskFactory JoinableTaskFactory => ThreadHelper.JoinableTaskFactory;

		/// <summary>Loads the package: the host calls this on its UI thread with its services.</summary>
		public async Task LoadAsync(IServiceProvider site, CancellationToken cancellationToken)
		{
			_site = site;
			// The thread that loads packages is the host's main (UI) thread.
			if (!ThreadHelper.JoinableTaskContext.IsOnMainThread)
				ThreadHelper.JoinableTaskContext = new JoinableTaskContext();
			await InitializeAsync(cancellationToken, new Progress<ServiceProgressData>());
		}

		/// <summary>The package's own start work.</summary>
		protected virtual Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress) => Task.CompletedTask;

		/// <summary>A host service, e.g. typeof(EnvDTE.DTE).</summary>
		public Task<object> GetServiceAsync(Type serviceType) => Task.FromResult(GetService(serviceType));

		public object GetService(Type serviceType) => _site?.GetService(serviceType);

		/// <summary>Closes the package (the host calls this on exit).</summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}
}

namespace Microsoft.VisualStudio.Shell.Interop
{
	/// <summary>Service type under which the host offers its shell (the files import this namespace; nothing else is used).</summary>
	public interface SVsShell
	{
	}
}
