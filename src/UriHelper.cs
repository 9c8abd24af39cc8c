using System.Net;

namespace PelveNo
{
    public static class UriHelper
    {
        // Devices send their strings URL-form encoded: '+' for a space, %XX for each UTF-8 byte.
        public static string UriFormDecode(string s)
        {
            return WebUtility.UrlDecode(s);
        }
    }
}
