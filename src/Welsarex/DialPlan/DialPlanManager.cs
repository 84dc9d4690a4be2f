using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Welsarex.DialPlan
{
    /// <summary>
    /// Rewrites dialled numbers with ordered regular-expression rules: the first rule of the
    /// purpose whose Match fits the number replaces it with Replace; no match leaves the number.
    /// The same rules come from a file or string of XML
    /// (&lt;DialOutRules&gt;&lt;Rule Match="^0" Replace="+49" Purpose="Out"/&gt;&lt;/DialOutRules&gt;)
    /// or from JSON ([{"Match":"^0","Replace":"+49","Purpose":"Out"}]); Purpose defaults to Out.
    /// </summary>
    public class DialPlanManager
    {
        public enum Purpose
        {
            Out,
            In
        }

        [DataContract]
        public class Rule
        {
            [DataMember]
            public string Match { get; set; }
            [DataMember]
            public string Replace { get; set; }
            [DataMember(IsRequired = false)]
            public string Purpose { get; set; }
        }

        private List<Rule> _rules = new List<Rule>();

        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Loads the rules file when it exists; without it there are no rules.
        /// </summary>
        public DialPlanManager(string path, bool isReadOnly)
        {
            IsReadOnly = isReadOnly;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                LoadFromXml(File.ReadAllText(path));
        }

        /// <summary>
        /// Replaces the rules with those of the XML text.
        /// </summary>
        public void LoadFromXml(string xml)
        {
            var rules = new List<Rule>();
            foreach (XElement element in XDocument.Parse(xml).Root.Elements("Rule"))
            {
                rules.Add(new Rule
                {
                    Match = (string)element.Attribute("Match"),
                    Replace = (string)element.Attribute("Replace") ?? string.Empty,
                    Purpose = (string)element.Attribute("Purpose")
                });
            }
            _rules = rules;
        }

        /// <summary>
        /// Replaces the rules with those of the JSON text.
        /// </summary>
        public void LoadJson(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(List<Rule>));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                _rules = (List<Rule>)serializer.ReadObject(stream);
        }

        public string ConvertRules(string number, Purpose purpose)
        {
            if (string.IsNullOrEmpty(number))
                return number;
            foreach (Rule rule in _rules)
            {
                Purpose rulePurpose = string.IsNullOrEmpty(rule.Purpose) ? Purpose.Out : (Purpose)Enum.Parse(typeof(Purpose), rule.Purpose, true);
                if (rulePurpose != purpose || string.IsNullOrEmpty(rule.Match))
                    continue;
                Regex regex = new Regex(rule.Match);
                if (regex.IsMatch(number))
                    return regex.Replace(number, rule.Replace ?? string.Empty, 1);
            }
            return number;
        }
    }
}
