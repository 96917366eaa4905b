/*
 * Runs a web part through the ASP.NET pipeline inside a test. Get and Post both go through
 * Process. Process builds a worker request that carries an optional urlencoded form body and sets
 * HttpContext.Current. It then loads the first web part stored for the URL's path and renders it
 * inside a bare page, then saves the part's settings back. Each call keeps its URL and HTML so
 * that Post can rebuild the previous page's form, so a Get must come before the first Post. Part
 * is replaced on every call by the freshly loaded instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace CybeTix.Newsletter.Tests
{
    /// Does the example host's part for a test: a page that shows the web part stored for its URL
    /// in its form and stores the part's settings back, processing a GET or a form POST built
    /// here; it gives the HTML that came back.
    internal sealed class PartHost
    {
        /// <summary>
        /// Output of the latest Process, which Post scrapes for fields; it is null until the first
        /// request, so Post needs a prior Get.
        /// </summary>
        private string lastHtml;
        private string lastUrl;

        internal WebPart Part { get; private set; }

        /// <summary>
        /// A null login leaves context.User unset, so the part sees an anonymous visitor.
        /// </summary>
        internal string Get(string url, string login)
        {
            return Process(url, login, null);
        }

        /// Posts the last page's form back as a browser does: its fields with their values, the
        /// given values in place of theirs (null leaves a field out, as an unticked box), and the button.
        internal string Post(string login, string button, params string[] nameValues)
        {
            NameValueCollection form = new NameValueCollection();
            // Inputs are found by regex in the rendered HTML and their attributes are HTML-decoded
            // by Attributes. A field is sent only if it is named, not a submit button and not
            // disabled; a checkbox or radio is sent only while checked. An input with no value
            // attribute is sent as an empty string, as a browser sends it.
            foreach (Match input in Regex.Matches(lastHtml, "<input[^>]*>"))
            {
                Dictionary<string, string> a = Attributes(input.Value);
                if (a.ContainsKey("name") && ((a["type"] != "checkbox" && a["type"] != "radio") || a.ContainsKey("checked")) && a["type"] != "submit" && !a.ContainsKey("disabled"))
                {
                    form[a["name"]] = a.ContainsKey("value") ? a["value"] : string.Empty;
                }
            }
            // The lazy match with Singleline stops at the first closing select tag, so each select
            // yields only its own options; the name must be written in double quotes.
            foreach (Match select in Regex.Matches(lastHtml, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                // The selected option is recognised only when selected="selected" comes right
                // before value. Otherwise the first option's value is posted, as a browser does
                // for a single select with nothing chosen. A select with no options posts an empty
                // string, because a failed match's group value is empty.
                Match selected = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                Match first = Regex.Match(select.Groups[2].Value, "<option[^>]* value=\"([^\"]*)\"");
                form[select.Groups[1].Value] = HttpUtility.HtmlDecode((selected.Success ? selected : first).Groups[1].Value);
            }
            // Arguments come in name/value pairs, so an odd count throws at nameValues[i + 1]. A
            // short control ID is widened with the part's ID and "$": for example "fldEmail" on a
            // part with ID SubscriptionWebPart becomes SubscriptionWebPart$fldEmail. Removing
            // first lets a null value drop a scraped field, which unticks a box.
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                form.Remove(Part.ID + "$" + nameValues[i]);
                if (nameValues[i + 1] != null)
                {
                    form[Part.ID + "$" + nameValues[i]] = nameValues[i + 1];
                }
            }
            // Scraped submit buttons were left out, so only this name marks which button was
            // clicked; any non-empty value works.
            form[Part.ID + "$" + button] = "x";
            // Reuses the previous URL with its query string, so a key given in an edit link stays
            // in force for the postback.
            return Process(lastUrl, login, form);
        }

        /// <summary>
        /// Only double-quoted name="value" pairs are read, and a repeated attribute keeps its last
        /// value. A missing type defaults to "text", so the a["type"] lookups in Post never miss.
        /// </summary>
        private static Dictionary<string, string> Attributes(string tag)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(tag, "(\\w+)=\"([^\"]*)\""))
            {
                attributes[m.Groups[1].Value] = HttpUtility.HtmlDecode(m.Groups[2].Value);
            }
            if (!attributes.ContainsKey("type"))
            {
                attributes["type"] = "text";
            }
            return attributes;
        }

        private string Process(string url, string login, NameValueCollection form)
        {
            // The URL must be absolute for Uri. The page path is passed without its leading slash
            // and the query without its '?'.
            Uri uri = new Uri(url);
            StringWriter output = new StringWriter();
            Request worker = new Request(uri.AbsolutePath.TrimStart('/'), uri.Query.TrimStart('?'), output, form);
            HttpContext context = new HttpContext(worker);
            if (login != null)
            {
                // A Forms identity with no roles is enough to appear signed in under the given
                // login.
                context.User = new GenericPrincipal(new GenericIdentity(login, "Forms"), new string[0]);
            }
            // Set before the web part manager is fetched and the page runs, so code that reads the
            // current context sees this request.
            HttpContext.Current = context;
            SPLimitedWebPartManager manager = SPControl.GetContextWeb(context).GetLimitedWebPartManager(uri.AbsolutePath, PersonalizationScope.Shared);
            // Takes the page's first stored part; a page with none makes the indexer throw.
            Part = manager.WebParts[0];
            ((IHttpHandler)new HostPage(Part)).ProcessRequest(context);
            // Pushes the buffered response into the StringWriter before its text is read.
            context.Response.Flush();
            // Persists any settings the part changed during the request, such as list IDs it
            // created on a first load.
            manager.SaveChanges(Part);
            lastUrl = url;
            lastHtml = output.ToString();
            return lastHtml;
        }

        /// <summary>
        /// A minimal page holding only a form with the part inside it.
        /// </summary>
        private sealed class HostPage : Page
        {
            private readonly WebPart part;

            internal HostPage(WebPart part)
            {
                this.part = part;
            }

            protected override void FrameworkInitialize()
            {
                base.FrameworkInitialize();
                HtmlForm form = new HtmlForm() { ID = "form" };
                Controls.Add(form);
                // Adding the part to the control tree lets it take part in the page life cycle, so
                // its controls can load posted values and raise button events.
                form.Controls.Add(part);
                // RenderContents is protected, so it is reached by reflection. The form's child
                // output is replaced by the part's RenderContents, which draws the part without
                // its own outer tag.
                MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.NonPublic | BindingFlags.Instance);
                form.SetRenderMethodDelegate((writer, container) => renderContents.Invoke(part, new object[] { writer }));
            }
        }

        /// <summary>
        /// Supplies the method, the form headers and a preloaded body on top of
        /// SimpleWorkerRequest, which writes the response to the given writer.
        /// </summary>
        private sealed class Request : SimpleWorkerRequest
        {
            private readonly byte[] body;

            internal Request(string page, string query, TextWriter output, NameValueCollection form) : base(page, query, output)
            {
                if (form != null)
                {
                    // Without a form, body stays null and the request is a GET. With one, the keys
                    // are UTF-8 urlencoded in AllKeys order, for example "a$b=1&c=x y" becomes
                    // "a%24b=1&c=x+y".
                    body = Encoding.UTF8.GetBytes(string.Join("&", form.AllKeys.Select(k => HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(form[k]))));
                }
            }

            public override string GetHttpVerbName()
            {
                return body == null ? "GET" : "POST";
            }

            public override string GetKnownRequestHeader(int index)
            {
                // Content-Type and Content-Length are reported only for a POST, so ASP.NET parses
                // the body into Request.Form.
                if (body != null && index == HeaderContentType)
                {
                    return "application/x-www-form-urlencoded";
                }
                if (body != null && index == HeaderContentLength)
                {
                    return body.Length.ToString();
                }
                return base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody()
            {
                return body;
            }

            /// <summary>
            /// The whole body is handed over by GetPreloadedEntityBody, so nothing is read from a
            /// stream; for a GET that body is null.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded()
            {
                return true;
            }
        }
    }
}
