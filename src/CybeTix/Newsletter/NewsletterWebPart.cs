using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace CybeTix.Newsletter
{
    /// <summary>
    /// Base for the newsletter web parts; exposes the context site and web and an error message.
    /// </summary>
    public abstract class NewsletterWebPart : WebPart
    {
        internal const string ComponentVersion = "Version 1.1.0.5";

        private SPWeb spWeb;
        protected SPWeb SPWeb
        {
            get
            {
                // Resolved once from the request context on first read; later reads in this
                // instance reuse the same object.
                if (this.spWeb == null)
                {
                    this.spWeb = SPControl.GetContextWeb(this.Context);
                }
                return this.spWeb;
            }
        }

        private SPSite spSite;
        protected SPSite SPSite
        {
            get
            {
                if (this.spSite == null)
                {
                    this.spSite = SPControl.GetContextSite(this.Context);
                }
                return this.spSite;
            }
        }

        /// <summary>
        /// Starts empty rather than null, so callers can test its length without a null check.
        /// </summary>
        private string errorMessage = string.Empty;
        internal string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }

        /// <summary>
        /// Mono's WebPart.SetPersonalizationDirty throws NotImplementedException, and Mono has no
        /// WebPartManager to store the settings; the host page stores the [Personalizable]
        /// properties after each request instead, so there is nothing to mark here.
        /// </summary>
        protected new void SetPersonalizationDirty()
        {
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Cleared after base initialisation on every init, so a message from an earlier
            // request never carries over.
            this.ErrorMessage = string.Empty;
        }
    }
}
