/*
 * Starts an outgoing call through an HTTP call-controller service. Callers set the static
 * connection settings first. CallNew then POSTs to /callcontroller/{owner}/{number} and discards
 * the response body. The static constructor installs a certificate callback that accepts a server
 * certificate only when TLS reported no policy errors. Failures are logged and not thrown, so
 * callers never learn whether the call started.
 */
using PrireRex.Amsip;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace PrireRex.Phone
{
    internal static class AmsipCTI
    {
        internal static bool Secure { get; set; }
        internal static int Port { get; set; }
        internal static string Host { get; set; }
        internal static string OwnerNumber { get; set; }
        internal static string User { get; set; }
        internal static string Password { get; set; }

        static NetworkCredential _credential = null;
        static AmsipCTI()
        {
            // ServicePointManager's callback is process-wide, so it also governs every other HTTPS
            // request the application makes.
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertficate;
        }

        internal static void CallNew(string number)
        {
            try
            {
                // The credential is built once, on the first call; later changes to User or
                // Password are not picked up.
                if (_credential == null)
                    _credential = new NetworkCredential(User, Password);

                string url = "https://" + Host + ":" + Port + "/callcontroller/" + OwnerNumber + "/" + number;
                if (!Secure)
                    url = "http://" + Host + ":" + Port + "/callcontroller/" + OwnerNumber + "/" + number;



                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.ContentType = "text/xml";
                request.Method = "POST";

                request.Credentials = _credential;

                // GetResponse throws on a non-success status, which lands in the catch; closing
                // the response at once releases the connection.
                request.GetResponse().Close();
            }
            catch (Exception exp)
            { TraceLog.WriteLine(LogMessageType.Error, "CallNew", Environment.StackTrace, exp); }
        }


        private static bool ValidateServerCertficate(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

    }
}
