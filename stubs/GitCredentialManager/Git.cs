// Stand-in for Git Credential Manager's git access types (GitCredentialManager namespace), which are not served here.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GitCredentialManager
{
    public enum GitConfigurationLevel
    {
        All,
        ProgramData,
        System,
        Global,
        Local,
        Unknown,
    }

    public enum GitConfigurationType
    {
        Raw,
        Bool,
        Path,
    }

    public delegate bool GitConfigurationEnumerationCallback(string name, string value);

    public interface IGitConfiguration
    {
        void Enumerate(GitConfigurationLevel level, GitConfigurationEnumerationCallback cb);
        bool TryGet(GitConfigurationLevel level, GitConfigurationType type, string name, out string value);
        IEnumerable<string> GetAll(GitConfigurationLevel level, GitConfigurationType type, string name);
        IEnumerable<string> GetRegex(GitConfigurationLevel level, GitConfigurationType type, string nameRegex, string valueRegex);
        void Set(GitConfigurationLevel level, string name, string value);
        void Add(GitConfigurationLevel level, string name, string value);
        void Unset(GitConfigurationLevel level, string name);
        void UnsetAll(GitConfigurationLevel level, string name, string valueRegex);
        void ReplaceAll(GitConfigurationLevel level, string nameRegex, string valueRegex, string value);
    }

    public class GitVersion
    {
        public GitVersion(params int[] components)
        {
            Components = components;
        }

        public int[] Components { get; }

        public override string ToString() => string.Join(".", Components);
    }

    public class GitRemote
    {
        public GitRemote(string name, string fetchUrl, string pushUrl)
        {
            Name = name;
            FetchUrl = fetchUrl;
            PushUrl = pushUrl;
        }

        public string Name { get; }
        public string FetchUrl { get; }
        public string PushUrl { get; }
    }

    public class ChildProcess : System.Diagnostics.Process
    {
    }

    public interface IGit
    {
        GitVersion Version { get; }
        IGitConfiguration GetConfiguration();
        ChildProcess CreateProcess(string args);
        bool IsInsideRepository();
        string GetCurrentRepository();
        IEnumerable<GitRemote> GetRemotes();
        Task<IDictionary<string, string>> InvokeHelperAsync(string args, IDictionary<string, string> standardInput = null);
    }
}
