/*
 * A WebClient that shares an optional CookieContainer across requests: the container is attached
 * to every outgoing HttpWebRequest, and response cookies are added back to it. With a null
 * container, neither step happens.
 */
using System.Net;

namespace CoreLibrary
{
    public class WebClientEx : WebClient
    {
        public WebClientEx(CookieContainer cookies)
        {
            _cookies = cookies;
        }

        private readonly CookieContainer _cookies;

        /// <summary>
        /// Only HTTP requests can carry a container; other request types pass through unchanged.
        /// </summary>
        protected override WebRequest GetWebRequest(System.Uri address)
        {
            WebRequest request = base.GetWebRequest(address);

            var webRequest = request as HttpWebRequest;
            if (webRequest != null)
            {
                if (_cookies != null)
                {
                    webRequest.CookieContainer = _cookies;
                }
            }
            return request;
        }

        /// <summary>
        /// Both the synchronous and the asynchronous response paths are overridden, so cookies are
        /// collected whichever path WebClient uses.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request, System.IAsyncResult result)
        {

            WebResponse response = base.GetWebResponse(request, result);
            ReadCookies(response);
            return response;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {

            WebResponse response = base.GetWebResponse(request);
            ReadCookies(response);
            return response;
        }

        private void ReadCookies(WebResponse r)
        {
            var response = r as HttpWebResponse;
            if (response != null)
            {
                CookieCollection cookies = response.Cookies;
                if (_cookies != null)
                {
                    _cookies.Add(cookies);
                }
            }
        }
    }
}
