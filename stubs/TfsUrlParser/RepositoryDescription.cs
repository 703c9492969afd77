// Stand-in for the TfsUrlParser package (bbtsoftware), not served here: splits an Azure DevOps / TFS Git repository URL
// ("…/{collection}/{project}/_git/{repository}") into server, collection, project and repository.
using System;
using System.Linq;

namespace TfsUrlParser
{
    public class RepositoryDescription
    {
        public RepositoryDescription(Uri repoUrl)
        {
            if (repoUrl == null)
                throw new ArgumentNullException(nameof(repoUrl));
            if (!repoUrl.IsAbsoluteUri)
                throw new UriFormatException("Url must be absolute.");

            var segments = repoUrl.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToList();
            int git = segments.FindIndex(s => string.Equals(s, "_git", StringComparison.OrdinalIgnoreCase));
            if (git < 0 || git + 1 >= segments.Count)
                throw new UriFormatException("No valid Git repository URL.");

            RepositoryName = segments[git + 1];

            // "{collection}/{project}/_git/{repo}", or "{collection}/_git/{repo}" where the project has the repository's name.
            // On *.visualstudio.com the collection is the host itself (or its "DefaultCollection").
            int collectionEnd;
            if (repoUrl.Host.EndsWith(".visualstudio.com", StringComparison.OrdinalIgnoreCase))
                collectionEnd = segments[0].Equals("DefaultCollection", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            else
                collectionEnd = git >= 2 ? git - 1 : git;
            ProjectName = git > collectionEnd ? segments[git - 1] : RepositoryName;
            if (collectionEnd < 1 && !repoUrl.Host.EndsWith(".visualstudio.com", StringComparison.OrdinalIgnoreCase))
                throw new UriFormatException("No valid Git repository URL: the collection is missing.");

            var authority = repoUrl.GetLeftPart(UriPartial.Authority);
            CollectionName = collectionEnd > 0 ? segments[collectionEnd - 1] : repoUrl.Host.Split('.')[0];
            ServerUrl = new Uri(authority + "/" + string.Join("/", segments.Take(Math.Max(0, collectionEnd - 1)).Select(Uri.EscapeDataString)));
            CollectionUrl = new Uri(authority + "/" + string.Join("/", segments.Take(collectionEnd).Select(Uri.EscapeDataString)));
            RepositoryUrl = new Uri(authority + "/" + string.Join("/", segments.Take(git + 2).Select(Uri.EscapeDataString)));
        }

        public Uri ServerUrl { get; }
        public string CollectionName { get; }
        public Uri CollectionUrl { get; }
        public string ProjectName { get; }
        public string RepositoryName { get; }
        public Uri RepositoryUrl { get; }
    }
}
