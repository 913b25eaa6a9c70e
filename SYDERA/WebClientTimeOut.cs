using System;
using System.Net;

namespace SYDERA
{
    /// <summary>
    /// A WebClient whose requests give up after TimeOut milliseconds.
    /// </summary>
    public class WebClientTimeOut : WebClient
    {
        public int TimeOut = 100000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = TimeOut;
            return request;
        }
    }
}
