// Stand-in for SharePoint: SPEncode.
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPEncode
    {
        public static string HtmlDecode(string encoded)
        {
            return HttpUtility.HtmlDecode(encoded);
        }
    }
}
