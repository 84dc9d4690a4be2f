using System.Collections.Generic;
using System.Xml.Linq;

namespace Welsarex.Language
{
    /// <summary>
    /// Labels of the user interface, read from the Language.xml resource of this assembly
    /// (&lt;Language&gt;&lt;Value Key="feature_on"&gt;ON&lt;/Value&gt;&lt;/Language&gt;).
    /// </summary>
    public static class LangManager
    {
        private static readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        static LangManager()
        {
            using (var stream = typeof(LangManager).Assembly.GetManifestResourceStream("Welsarex.Language.Language.xml"))
            {
                if (stream == null)
                    return;
                foreach (XElement element in XDocument.Load(stream).Root.Elements("Value"))
                    _values[(string)element.Attribute("Key")] = element.Value;
            }
        }

        /// <summary>
        /// The label of the key, or fallback when there is none.
        /// </summary>
        public static string GetValue(string key, string fallback)
        {
            string value;
            return key != null && _values.TryGetValue(key, out value) ? value : fallback;
        }
    }
}
