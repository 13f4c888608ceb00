/*
 * Small HTTP helpers built on WebClient and HttpWebRequest. Each operation is first tried with the
 * proxy turned off (Proxy = null). On failure it is retried once with the default proxy, and an
 * exception from the retry reaches the caller. HttpRequestEx is the central path: HttpParams
 * describes the request, and HttpReturn carries back the status, the body text and the cookie
 * container used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace CoreLibrary
{
    public class NetworkTools
    {
        /// <summary>
        /// Any exception from the direct attempt, including a partly written file, leads to a
        /// second download through the default proxy.
        /// </summary>
        public static void DownloadFile(string url, string filePath, CookieContainer cookies = null)
        {
            try
            {
                using (var web = new WebClientEx(cookies))
                {
                    web.Proxy = null;
                    web.DownloadFile(url, filePath);
                }
            }
            catch (Exception)
            {
                using (var web = new WebClientEx(cookies))
                {
                    web.DownloadFile(url, filePath);
                }
            }
        }

        /// <summary>
        /// Same two-step retry as DownloadFile. The whole response is buffered as a byte array
        /// before it is wrapped in a MemoryStream.
        /// </summary>
        public static MemoryStream DownloadStream(string url, CookieContainer cookies = null, string userAgent = null)
        {
            try
            {
                using (var web = new WebClientEx(cookies))
                {
                    web.Proxy = null;
                    if (!string.IsNullOrEmpty(userAgent))
                    {
                        web.Headers.Add("user-agent", userAgent);
                    }

                    return new MemoryStream(web.DownloadData(url));
                }
            }
            catch (Exception)
            {
                using (var web = new WebClientEx(cookies))
                {
                    if (!string.IsNullOrEmpty(userAgent))
                    {
                        web.Headers.Add("user-agent", userAgent);
                    }

                    return new MemoryStream(web.DownloadData(url));
                }
            }
        }

        /// <summary>
        /// Through the ref parameter the caller always ends up with the container that was used,
        /// which is a new one when null was passed in.
        /// </summary>
        public static string HttpGet(string url, ref CookieContainer cookies, string userAgent = null)
        {
            var p = new HttpParams { Url = url, Cookie = cookies, IsPost = false, UserAgent = userAgent };
            var resp = NetworkTools.HttpRequestEx(p);

            cookies = resp.Cookie;

            return resp.Body;
        }

        public static string HttpPost(string url, string data, ref CookieContainer cookies, string userAgent = null)
        {
            // IsJson = false sends the body as application/x-www-form-urlencoded; DictionaryToUrl
            // can build that string.
            var p = new HttpParams { Url = url, Data = data, Cookie = cookies, UserAgent = userAgent, IsJson = false};
            var resp = NetworkTools.HttpRequestEx(p);

            cookies = resp.Cookie;

            return resp.Body;
        }

        public static string HttpPostJson(string url, string data)
        {
            // Relies on the HttpParams defaults, so this is a JSON POST with a new, empty cookie
            // container.
            var p = new HttpParams { Url = url, Data = data };
            var res = NetworkTools.HttpRequestEx(p);
            return res.Body;
        }

        /// <summary>
        /// GET requests are retried through the proxy after any exception. POST requests are
        /// retried only after ConnectFailure, NameResolutionFailure or a non-WebException; other
        /// WebExceptions, such as an HTTP error status, are rethrown.
        /// </summary>
        public static HttpReturn HttpRequestEx(HttpParams inputs)
        {
            try
            {
                return HttpRequestEx(inputs, false);
            }
            // A POST is sent again through the proxy only when it never reached the server.
            catch (WebException ex) when (inputs.IsPost && ex.Status != WebExceptionStatus.ConnectFailure
                                          && ex.Status != WebExceptionStatus.NameResolutionFailure)
            {
                throw;
            }
            catch (Exception)
            {
                return HttpRequestEx(inputs, true);
            }
        }

        private static HttpReturn HttpRequestEx(HttpParams inputs, bool useProxy)
        {
            string respData;
            
            //request web page
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(inputs.Url);
            // A null container is replaced in inputs itself, so the caller's HttpParams keeps the
            // new container for later requests.
            if (inputs.Cookie == null)
            {
                inputs.Cookie = new CookieContainer();
            }
            request.CookieContainer = inputs.Cookie;

            if (!useProxy)
            {
                request.Proxy = null;
            }

            if (!string.IsNullOrEmpty(inputs.UserAgent))
            {
                request.UserAgent = inputs.UserAgent;
            }
            if (inputs.IsPost)
            {
                request.Method = "POST";
                // This JSON or form type is overwritten for multipart bodies. It is set only when
                // IsPost, because a GET sends no body.
                request.ContentType = inputs.IsJson ? "application/json" : "application/x-www-form-urlencoded";

                if (inputs.IsMultiPart)
                {
                    request.ContentType = "multipart/form-data; boundary=" + inputs.MultiPartBoundary;
                    request.ContentLength = inputs.MultiPartData.Length;
                }
            }
            // The value is inserted after "Basic " unchanged, so it must already be the Base64
            // form of user:password.
            if (!string.IsNullOrEmpty(inputs.BasicAuth))
            {
                request.Headers.Add("Authorization", "Basic " + inputs.BasicAuth);
            }

            if (inputs.IsPost)
            {
                if (!inputs.IsMultiPart)
                {
                    using (var sw = new StreamWriter(request.GetRequestStream()))
                    {
                        sw.Write(inputs.Data);
                        sw.Flush();
                        sw.Close();
                    }
                }
                else
                {
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(inputs.MultiPartData, 0, inputs.MultiPartData.Length);
                        stream.Close();
                    }
                }
            }

            // HttpWebRequest throws a WebException for error status codes, so reaching this line
            // means the server returned a non-error status.
            HttpWebResponse response = (HttpWebResponse) request.GetResponse();
            using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
            {
                respData = responseReader.ReadToEnd();
            }

            // Cookie is the same container object that was passed in or created above, now holding
            // any cookies set by the response.
            var resp = new HttpReturn {RespCode = (int) response.StatusCode, Body = respData, Cookie = inputs.Cookie};

            return resp;
        }

        /// <summary>
        /// Keys and values are URL-encoded and joined with "&amp;". For example, {"a b": "x&amp;y"}
        /// gives "a+b=x%26y". An empty dictionary gives an empty string.
        /// </summary>
        public static string DictionaryToUrl(Dictionary<string, string> input)
        {
            List<string> strings = new List<string>(input.Count);

            strings.AddRange(input.Select(item => string.Format("{0}={1}", HttpUtility.UrlEncode(item.Key), HttpUtility.UrlEncode(item.Value))));

            return string.Join("&", strings);
        }
    }

    public class HttpParams
    {
        public string Url;
        public string Data;
        public string BasicAuth;
        public string UserAgent;
        public CookieContainer Cookie;

        public bool IsMultiPart;
        public string MultiPartBoundary;
        public byte[] MultiPartData;
        
        /// <summary>
        /// Both flags default to true, so a bare HttpParams means a JSON POST.
        /// </summary>
        public bool IsJson = true;
        public bool IsPost = true;
    }

    public class HttpReturn
    {
        public CookieContainer Cookie;
        public int RespCode;
        public string Body;

        /// <summary>
        /// -1 marks a return whose status has not been filled in from a response.
        /// </summary>
        public HttpReturn()
        {
            RespCode = -1;
        }
    }
}
