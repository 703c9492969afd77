/*
 * Wraps a prebuilt dictionary and returns it as is, skipping the base Info entry, null filtering
 * and truncation.
 */
using System.Collections.Generic;

namespace WelraVex.Telemetry
{
    internal class DictionaryProperties : CommonProperties
    {
        private readonly IDictionary<string, string> _dict;

        public DictionaryProperties(IDictionary<string, string> dict)
        {
            _dict = dict;
        }

        public override IDictionary<string, string> ToDictionary()
        {
            return _dict;
        }
    }
}
