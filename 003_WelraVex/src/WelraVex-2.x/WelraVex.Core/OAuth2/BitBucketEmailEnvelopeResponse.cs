/*
 * Describes a list of email entries, each with primary and confirmed flags, a type and the
 * address, held in values.
 */
using System.Collections.Generic;
using System.Reflection;

namespace WelraVex.VCS.OAuth2
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    public class BitBucketEmailEnvelopeResponse
    {
        public class BitBucketEmail
        {
            public bool is_primary { get; set; }

            public bool is_confirmed { get; set; }

            public string type { get; set; }

            public string email { get; set; }
        }

        public List<BitBucketEmail> values { get; set; }
    }
}
