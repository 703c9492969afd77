/*
 * Carries three string fields of a user's identity: display name, nickname and username.
 */
using System.Reflection;

namespace WelraVex.VCS.OAuth2
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    public class BitBucketUserInfoResponse
    {
        public string display_name { get; set; }

        public string nickname { get; set; }

        public string username { get; set; }
    }
}
