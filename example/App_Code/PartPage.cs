using System;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

/// A page that shows the web part stored for its URL inside its form and, since Mono has no
/// WebPartManager to do it, stores the part's settings back after each request. Mono's WebPart
/// cannot render its own frame (its Direction is not implemented), so the form renders the part's
/// verbs as links, as SharePoint's web part menu does, and then the part's contents.
public class PartPage : Page
{
    private SPLimitedWebPartManager manager;
    private WebPart part;

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        manager = SPControl.GetContextWeb(Context).GetLimitedWebPartManager(Request.Url.AbsolutePath, PersonalizationScope.Shared);
        part = manager.WebParts[0];
        Form.Controls.Add(part);
        MethodInfo renderContents = typeof(System.Web.UI.WebControls.WebControl).GetMethod("RenderContents", BindingFlags.NonPublic | BindingFlags.Instance);
        Form.SetRenderMethodDelegate((writer, form) =>
        {
            foreach (WebPartVerb verb in part.Verbs)
            {
                if (verb.Visible)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Href, System.Web.HttpUtility.HtmlAttributeEncode(verb.ClientClickHandler), false);
                    writer.RenderBeginTag(HtmlTextWriterTag.A);
                    writer.WriteEncodedText(verb.Text);
                    writer.RenderEndTag();
                }
            }
            renderContents.Invoke(part, new object[] { writer });
        });
    }

    protected override void OnUnload(EventArgs e)
    {
        base.OnUnload(e);
        manager.SaveChanges(part);
    }
}
