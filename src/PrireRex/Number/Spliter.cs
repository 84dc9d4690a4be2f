using System;

namespace PrireRex.Number
{
    /// <summary>
    /// Splits a SIP address into its parts. Forms read: "Name" &lt;sip:user@host&gt;,
    /// &lt;sip:user@host&gt;, sip:user@host, user@host and user; header parameters after the
    /// address are dropped.
    /// </summary>
    public static class Spliter
    {
        public struct ParsedAddress
        {
            /// <summary>
            /// The name shown before the address, empty when none is given.
            /// </summary>
            public string DisplayName;
            /// <summary>
            /// The user part of the address.
            /// </summary>
            public string SipUriUser;
            /// <summary>
            /// The host part of the address, with its port when one is given.
            /// </summary>
            public string Host;

            /// <summary>
            /// user@host, or the user alone when there is no host.
            /// </summary>
            public string NotifyUri
            {
                get { return string.IsNullOrEmpty(Host) ? SipUriUser : SipUriUser + "@" + Host; }
            }
            /// <summary>
            /// sip:user@host
            /// </summary>
            public string SipUri
            {
                get { return "sip:" + NotifyUri; }
            }
            /// <summary>
            /// The address a session or a message is sent to: sip:user@host.
            /// </summary>
            public string InviteUri
            {
                get { return SipUri; }
            }
            /// <summary>
            /// "Name" &lt;sip:user@host&gt;, or &lt;sip:user@host&gt; without a name.
            /// </summary>
            public string FullUri
            {
                get { return (string.IsNullOrEmpty(DisplayName) ? "" : "\"" + DisplayName + "\" ") + "<" + SipUri + ">"; }
            }
            /// <summary>
            /// The display name, else the user.
            /// </summary>
            public string Label
            {
                get { return string.IsNullOrEmpty(DisplayName) ? SipUriUser : DisplayName; }
            }

            public override string ToString()
            {
                return FullUri;
            }
        }

        public static ParsedAddress Parse(string address)
        {
            ParsedAddress parsed = new ParsedAddress();
            parsed.DisplayName = string.Empty;
            parsed.SipUriUser = string.Empty;
            parsed.Host = string.Empty;
            if (string.IsNullOrEmpty(address))
                return parsed;

            string uri = address.Trim();
            int open = uri.IndexOf('<');
            if (open >= 0)
            {
                parsed.DisplayName = uri.Substring(0, open).Trim().Trim('"').Trim();
                int close = uri.IndexOf('>', open);
                uri = close > open ? uri.Substring(open + 1, close - open - 1) : uri.Substring(open + 1);
            }
            else
            {
                int param = uri.IndexOf(';');
                if (param >= 0)
                    uri = uri.Substring(0, param);
            }
            uri = uri.Trim();

            if (uri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
                uri = uri.Substring(5);
            else if (uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                uri = uri.Substring(4);

            int at = uri.LastIndexOf('@');
            if (at >= 0)
            {
                parsed.SipUriUser = uri.Substring(0, at);
                parsed.Host = uri.Substring(at + 1);
                int uriParam = parsed.Host.IndexOf(';');
                if (uriParam >= 0)
                    parsed.Host = parsed.Host.Substring(0, uriParam);
            }
            else
                parsed.SipUriUser = uri;
            return parsed;
        }
    }
}
