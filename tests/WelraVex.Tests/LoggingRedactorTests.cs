using WelraVex.Logging;
using Xunit;

namespace WelraVex.Tests
{
	public class LoggingRedactorTests
	{
		[Fact]
		public void ConnectionStringKeepsServerAndDatabaseButNotCredentials()
		{
			string described = LoggingRedactor.RedactProperty("ConnectionString", "Data Source=localhost;Initial Catalog=Sales;User ID=sa;Password=S3cret!");

			Assert.Contains("DataSource=localhost", described);
			Assert.Contains("InitialCatalog=Sales", described);
			Assert.DoesNotContain("S3cret", described);
			Assert.DoesNotContain("=sa", described);
			Assert.Equal("<redacted>", LoggingRedactor.RedactProperty("AccessToken", "abc"));
		}

		[Fact]
		public void UrlLosesCredentialsQueryAndNames()
		{
			string anonymized = LoggingRedactor.AnonymizeUrl("https://alice:hunter2@example.com/org/repo.git?token=abc");

			Assert.Equal("https://example.com/xxx/xxxx.xxx", anonymized);
			Assert.Equal("token=<redacted>; Bearer <redacted>", LoggingRedactor.RedactSecrets("token=abc; Bearer eyJhbGciOi"));
		}
	}
}
