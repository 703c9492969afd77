using System;
using System.ComponentModel;
using SSMSAddin.Database.Utils;
using Xunit;

namespace WelraVex.Tests
{
	public class ConnectionRetryHelperTests
	{
		[Fact]
		public void TransientErrorIsRetriedUntilItSucceeds()
		{
			int calls = 0;
			int result = ConnectionRetryHelper.ExecuteWithRetry(() =>
			{
				if (++calls < 3)
					throw new Win32Exception(10054, "An existing connection was forcibly closed by the remote host");
				return 42;
			}, maxRetries: 3, baseDelayMs: 1);

			Assert.Equal(42, result);
			Assert.Equal(3, calls);
		}

		[Fact]
		public void PermanentErrorIsThrownAtOnceAndTransientOneAfterTheLastRetry()
		{
			int calls = 0;
			Assert.Throws<InvalidOperationException>(() => ConnectionRetryHelper.ExecuteWithRetry(() => { calls++; throw new InvalidOperationException("Invalid object name 'dbo.Missing'"); }, baseDelayMs: 1));
			Assert.Equal(1, calls);

			calls = 0;
			Assert.Throws<InvalidOperationException>(() => ConnectionRetryHelper.ExecuteWithRetry(() => { calls++; throw new InvalidOperationException("The connection is closed."); }, maxRetries: 2, baseDelayMs: 1));
			Assert.Equal(3, calls);
		}
	}
}
