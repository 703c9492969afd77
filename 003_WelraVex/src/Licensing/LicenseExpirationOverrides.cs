/*
 * Lets a fixed, case-insensitive list of references replace a keyfile's cutoff date, but only with
 * an earlier one.
 */
using System;
using System.Collections.Generic;

namespace WelraVex.Licensing
{
	internal static class LicenseExpirationOverrides
	{
		private static readonly Dictionary<string, DateTime> SubscriptionEndOverrides =
			new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase)
			{
				{ "76553866-153074698", new DateTime(2025, 12, 22) },
				{ "TEST-EXPIRY", new DateTime(2025, 11, 24) },
				{ "DEBUG_TESTING_KEY", DateTime.MinValue }
			};

		public static DateTime GetEffectiveCutoff(string reference, DateTime keyfileCutoff)
		{
			if (string.IsNullOrWhiteSpace(reference))
			{
				return keyfileCutoff;
			}

			// An override wins only when it is strictly earlier, so unknown references and later
			// or equal overrides keep the keyfile cutoff; a DateTime.MinValue entry beats every
			// cutoff except MinValue itself.
			if (SubscriptionEndOverrides.TryGetValue(reference, out var overrideCutoff) && overrideCutoff < keyfileCutoff)
			{
				return overrideCutoff;
			}

			return keyfileCutoff;
		}
	}
}
