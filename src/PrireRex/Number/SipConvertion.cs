namespace PrireRex.Number
{
    /// <summary>
    /// Turns a dialled number into a SIP address on the main account's host.
    /// </summary>
    public static class SipConvertion
    {
        private static string _host = string.Empty;

        /// <summary>
        /// Takes the main account's settings and builds its host the way AccountInfo does: the
        /// domain with its suffix, else the domain suffix alone, else the registrar with its suffix.
        /// A domain that already ends with its suffix keeps it once.
        /// </summary>
        public static void Init(string domain, string domainSuffix, string registrar, string registrarSuffix)
        {
            if (!string.IsNullOrEmpty(domain))
                _host = addSuffix(domain, domainSuffix);
            else if (!string.IsNullOrEmpty(domainSuffix))
                _host = domainSuffix;
            else
                _host = addSuffix(registrar ?? string.Empty, registrarSuffix);
        }

        /// <summary>
        /// A value that is already an address (with "@" or a "sip:" scheme) is parsed as it is;
        /// a number becomes sip:number@host. Commas stay where they are.
        /// </summary>
        public static Spliter.ParsedAddress Convert(string number)
        {
            if (number == null)
                number = string.Empty;
            number = number.Trim();
            if (number.Contains("@") || number.StartsWith("sip:") || number.StartsWith("sips:") || number.Contains("<"))
                return Spliter.Parse(number);
            return Spliter.Parse("sip:" + number + (string.IsNullOrEmpty(_host) ? "" : "@" + _host));
        }

        private static string addSuffix(string host, string suffix)
        {
            if (string.IsNullOrEmpty(suffix) || host.EndsWith("." + suffix) || host == suffix)
                return host;
            return host + (string.IsNullOrEmpty(host) ? suffix : "." + suffix);
        }
    }
}
