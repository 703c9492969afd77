using System;
using System.IO;
using WelraVex.Licensing;
using Xunit;

namespace WelraVex.Tests
{
	public class LicensingTests
	{
		private static readonly DateTime Today = DateTime.Now.Date;

		private static LicenseModel Paid(DateTime upgradeCutoff, bool subscription) =>
			new LicenseModel(LicenseType.Professional, "1", Today.AddYears(-1), upgradeCutoff, upgradeCutoff, subscription, "REF-1", new LicenseHolder("A", "a@example.com", null));

		[Fact]
		public void WithNoKeyfileAndPaddleRefusingTheLicenceIsFreeAndNotLicensed()
		{
			var license = LicenseModel.Reload(allowAutoTrialStart: true);

			Assert.Equal(LicenseType.Free, license.Type);
			Assert.False(license.IsFullVersionLicensed);
		}

		[Fact]
		public void TrialIsLicensedOnlyWhileActive()
		{
			var active = new LicenseModel(new Trial(TrialType.Auto, Today.AddDays(-3), 15));
			var expired = new LicenseModel(new Trial(TrialType.Auto, Today.AddDays(-20), 15));
			var notYetStarted = new LicenseModel(new Trial(TrialType.Keyfile, Today.AddDays(2), 30));

			Assert.True(active.IsFullVersionLicensed);
			Assert.Equal(LicenseType.Trial, active.Type);
			Assert.False(expired.IsFullVersionLicensed);
			Assert.True(expired.IsExpiredTrial);
			Assert.Equal(LicenseType.Free, expired.Type);
			Assert.False(notYetStarted.IsFullVersionLicensed);
		}

		[Fact]
		public void PaidLicenceNeedsAnActiveSubscriptionAndABuildWithinTheUpgradeWindow()
		{
			var afterBuild = Build.BuildDate.Date.AddDays(30);
			var beforeBuild = Build.BuildDate.Date.AddDays(-1);

			Assert.True(Paid(afterBuild.AddYears(1), subscription: true).IsFullVersionLicensed);
			Assert.False(Paid(Today.AddDays(-1), subscription: true).IsFullVersionLicensed); // subscription ended
			Assert.True(Paid(DateTime.MaxValue, subscription: false).IsFullVersionLicensed); // perpetual, no upgrade limit
			Assert.False(Paid(beforeBuild, subscription: false).IsFullVersionLicensed);      // perpetual, this release is newer than it covers
			Assert.False(new LicenseModel(LicenseType.Free, "1", DateTime.MinValue, DateTime.MaxValue, DateTime.MaxValue, false).IsFullVersionLicensed);
		}

		[Fact]
		public void ExpiryOverridesOnlyMoveACutoffEarlier()
		{
			var later = new DateTime(2030, 1, 1);

			Assert.Equal(new DateTime(2025, 11, 24), LicenseExpirationOverrides.GetEffectiveCutoff(reference: "test-expiry", keyfileCutoff: later));
			Assert.Equal(new DateTime(2025, 1, 1), LicenseExpirationOverrides.GetEffectiveCutoff(reference: "TEST-EXPIRY", keyfileCutoff: new DateTime(2025, 1, 1)));
			Assert.Equal(later, LicenseExpirationOverrides.GetEffectiveCutoff(reference: "OTHER-KEY", keyfileCutoff: later));
			var debugCutoff = LicenseExpirationOverrides.GetEffectiveCutoff(reference: "DEBUG_TESTING_KEY", keyfileCutoff: later);
			Assert.False(Paid(debugCutoff, subscription: true).IsFullVersionLicensed);
		}

		[Fact]
		public void ExpirationTextAnnouncesTrialAndSubscriptionEnds()
		{
			var trial = new LicenseModel(new Trial(TrialType.Auto, Today.AddDays(-12), 15));

			Assert.Contains("ends in 2 days", ExpirationFunctions.LicenseExpirationText(trial, Today));
			Assert.Contains("subscription ended on", ExpirationFunctions.LicenseExpirationText(Paid(Today.AddDays(-1), true), Today));
			Assert.Equal("", ExpirationFunctions.LicenseExpirationText(Paid(Today.AddYears(1), true), Today));
		}

		[Fact]
		public void KeyfileWithoutTheVendorSignatureIsRefusedAndRenamed()
		{
			var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wvx-lic-" + Guid.NewGuid().ToString("N"))).FullName;
			try
			{
				var path = Path.Combine(dir, KeyfileFunctions.KeyfileName);
				File.WriteAllText(path, "<License><Reference>FORGED-1</Reference><Type>Enterprise</Type><Quantity>99</Quantity>"
					+ "<LicenseDate>2025-01-01</LicenseDate><Name>X</Name><Signature>" + Convert.ToBase64String(new byte[256]) + "</Signature></License>");
				Assert.Null(KeyfileFunctions.GetKeyfileData(path));
				Assert.Null(KeyfileFunctions.GetKeyfileData(path, isTrustedInSsms: true));

				var renamed = KeyfileFunctions.RenameInvalidKeyfile(path);
				Assert.False(File.Exists(path));
				Assert.True(File.Exists(renamed));

				File.WriteAllText(path, "not a key");
				Assert.Null(KeyfileFunctions.GetKeyfileData(path));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
