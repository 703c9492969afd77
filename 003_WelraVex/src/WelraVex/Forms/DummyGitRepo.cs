using System;
using System.IO;
using LibGit2Sharp;
using WelraVex.Utils;

namespace WelraVex.Forms
{
    class DummyGitRepo : IDisposable
    {
        private readonly string path;
        public Repository Repo { get; }
        public DummyGitRepo()
        {
            // Builds a new folder name under Common.TempDir from the current time, then
            // initializes an empty repository there.
            path = Path.Combine(Common.TempDir, "gitSettings-" + Common.Base64Encode(DateTime.Now.ToString()));
            Repository.Init(path);
            Repo = new Repository(path);
        }
        public void Dispose()
        {
            // Releases the repository before its folder is deleted.
            Repo.Dispose();
            if (Directory.Exists(path))
                Utils.DirectoryHelper.DeleteDirectory(path);
            // If the first helper leaves the folder in place, a second helper tries again.
            if (Directory.Exists(path))
                Utils.DirectoryHelper.DeleteDirectory2(path);
        }
        /// <summary>
        /// Reads http.proxy from global git config only; a missing key yields null, so this returns
        /// false.
        /// </summary>
        public bool TryGetGlobalProxy(out Uri uri) => Uri.TryCreate(Repo.Config.Get<string>("http.proxy", ConfigurationLevel.Global)?.Value, UriKind.Absolute, out uri);
    }
}
