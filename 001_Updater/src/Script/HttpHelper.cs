/*
 * WebClient that fetches the version list, sending UTF-8 form-encoded requests with a timeout
 * applied to each request.
 */
using System;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Updater.Script
{
    public class HttpHelper : WebClient
    {
        /// <summary>
        /// Defaults to 15000 ms and is read in GetWebRequest, so SetTimeout affects only requests
        /// created after the call.
        /// </summary>
        private int TIME_OUT = 15000; //超时时间(ms)

        public HttpHelper()
        {
            Encoding = Encoding.UTF8;
            Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            // The ServicePointManager callback is process-wide, so constructing any HttpHelper
            // sets certificate validation for every HTTPS request in the process.
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
        }

        public void SetTimeout(int millisecond)
        {
            TIME_OUT = millisecond;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest objWebRequest = base.GetWebRequest(address);
            objWebRequest.Timeout = TIME_OUT;

            return objWebRequest;
        }

        protected static bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // A certificate is accepted only when the framework reported no chain, name or
            // availability errors.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
    }
}
