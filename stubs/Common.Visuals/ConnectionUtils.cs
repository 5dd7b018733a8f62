// Stand-in of the host program's plug-in API: only the members the plug-ins call.
using System.Net;

namespace ZoneFiveSoftware.Common.Visuals
{
    public static class ConnectionUtils
    {
        /// <summary>
        /// Creates a web request with the host's user agent and the given timeout in seconds.
        /// </summary>
        public static HttpWebRequest CreateHttpWebRequest(string url, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = timeout * 1000;
            request.UserAgent = "BrareTia/" + typeof(ConnectionUtils).Assembly.GetName().Version.ToString(3);
            return request;
        }
    }
}
