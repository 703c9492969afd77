/*
 * Holds the token endpoint's JSON reply; GetTokensAsync deserializes it and copies all five fields
 * into a tuple.
 */
using System.Reflection;

namespace WelraVex.VCS.OAuth2
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    public class AzureAuthorizationResponse
    {
        public string access_token { get; set; }

        public string token_type { get; set; }

        public string expires_in { get; set; }

        public string refresh_token { get; set; }

        public string scope { get; set; }
    }
}
