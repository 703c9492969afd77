// Stand-in for Git Credential Manager's Windows platform types (GitCredentialManager.Interop.Windows), which are not served here.
// The credential store keeps credentials in memory for the session (the real one uses Windows Credential Manager).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GitCredentialManager.Interop.Windows
{
    /// <summary>
    /// Adds no members, while the real class implements the file and directory operations of
    /// IFileSystem.
    /// </summary>
    public class WindowsFileSystem : IFileSystem
    {
    }

    public class WindowsEnvironment : IEnvironment
    {
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The fileSystem argument is ignored here, while the real class keeps it for its file
        /// checks.
        /// </summary>
        public WindowsEnvironment(IFileSystem fileSystem)
        {
            Refresh();
        }

        public IReadOnlyDictionary<string, string> Variables => _variables;

        private IEnumerable<string> PathEntries =>
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);

        public bool IsDirectoryOnPath(string directoryPath) =>
            PathEntries.Any(x => string.Equals(x.TrimEnd(Path.DirectorySeparatorChar), directoryPath.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));

        public void AddDirectoryToPath(string directoryPath, EnvironmentVariableTarget target)
        {
            if (!IsDirectoryOnPath(directoryPath))
                SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(), PathEntries.Concat(new[] { directoryPath })), target);
        }

        public void RemoveDirectoryFromPath(string directoryPath, EnvironmentVariableTarget target)
        {
            SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(),
                PathEntries.Where(x => !string.Equals(x, directoryPath, StringComparison.OrdinalIgnoreCase))), target);
        }

        public bool TryLocateExecutable(string program, out string path)
        {
            path = PathEntries.Select(x => Path.Combine(x, program)).FirstOrDefault(File.Exists);
            return path != null;
        }

        public void SetEnvironmentVariable(string variable, string value, EnvironmentVariableTarget target = EnvironmentVariableTarget.Process)
        {
            Environment.SetEnvironmentVariable(variable, value, target);
            Refresh();
        }

        public void Refresh()
        {
            _variables.Clear();
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
                _variables[(string)entry.Key] = (string)entry.Value;
        }
    }

    /// <summary>
    /// This class, the process manager and the terminal below ignore their constructor arguments
    /// and add no members, while the real classes do the platform's session, process and console
    /// work.
    /// </summary>
    public class WindowsSessionManager : ISessionManager
    {
        public WindowsSessionManager(IEnvironment environment, IFileSystem fileSystem)
        {
        }
    }

    public class WindowsProcessManager : IProcessManager
    {
        public WindowsProcessManager(ITrace2 trace2)
        {
        }
    }

    public class WindowsTerminal : ITerminal
    {
        public WindowsTerminal(ITrace trace, ITrace2 trace2)
        {
        }
    }

    public class WindowsSystemPrompts : ISystemPrompts
    {
        public IntPtr ParentWindowId { get; set; }
    }

    public class WindowsCredentialManager : ICredentialStore
    {
        private static readonly ConcurrentDictionary<(string Service, string Account), string> Store =
            new ConcurrentDictionary<(string, string), string>();

        private readonly string _namespace;

        public WindowsCredentialManager(string @namespace)
        {
            _namespace = @namespace;
        }

        private string Key(string service) => _namespace + ":" + service;

        public ICredential Get(string service, string account)
        {
            var match = Store.FirstOrDefault(x => x.Key.Service == Key(service) && (account == null || x.Key.Account == account));
            return match.Key.Service == null ? null : new GitCredential(match.Key.Account, match.Value);
        }

        public void AddOrUpdate(string service, string account, string secret)
        {
            Store[(Key(service), account)] = secret;
        }

        public bool Remove(string service, string account)
        {
            var keys = Store.Keys.Where(x => x.Service == Key(service) && (account == null || x.Account == account)).ToList();
            foreach (var key in keys)
                Store.TryRemove(key, out _);
            return keys.Count > 0;
        }
    }
}
