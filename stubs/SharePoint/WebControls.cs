// Stand-in for SharePoint: the site and web of a request, found by the path of its URL, so any
// host name reaches the site. Both are opened once for a request.
using System.Web;

namespace Microsoft.SharePoint.WebControls
{
    public static class SPControl
    {
        public static SPSite GetContextSite(HttpContext context)
        {
            SPSite site = (SPSite)context.Items["SPSite"];
            if (site == null)
            {
                site = new SPSite(context.Request.Url.AbsoluteUri);
                context.Items["SPSite"] = site;
            }
            return site;
        }

        public static SPWeb GetContextWeb(HttpContext context)
        {
            SPWeb web = (SPWeb)context.Items["SPWeb"];
            if (web == null)
            {
                web = GetContextSite(context).OpenWeb();
                context.Items["SPWeb"] = web;
            }
            return web;
        }
    }
}
