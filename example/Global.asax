<%@ Application Language="C#" %>
<%@ Import Namespace="System.Configuration" %>
<%@ Import Namespace="System.Resources" %>
<%@ Import Namespace="CybeTix.Newsletter" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.WebPartPages" %>
<script runat="server">
    // Does SharePoint's part at start: the site at the host's URL with its content database, the
    // feature's list templates, the admin, and the two parts on their pages with an editor's settings.
    void Application_Start(object sender, EventArgs e)
    {
        string url = ConfigurationManager.AppSettings["SiteUrl"];
        SPSite site = SPSite.Provision(url, Server.MapPath("~/App_Data/Content.xml"));
        SPWeb web = site.RootWeb;
        web.ListTemplates.Install(Server.MapPath("~/bin/ListTemplates.xml"),
            new ResourceManager("CybeTix.Newsletter.Features.CybeTixNewsletter.Resources.Resources", typeof(SendingWebPart).Assembly));
        web.SiteUsers.Add("admin", ConfigurationManager.AppSettings["AdminEmail"], true);
        site.WebApplication.OutboundMailSenderAddress = ConfigurationManager.AppSettings["OutboundMailSenderAddress"];

        SPLimitedWebPartManager sending = web.ProvisionPage(url + "/Sending.aspx");
        if (sending.WebParts.Count == 0)
        {
            sending.SaveChanges(new SendingWebPart { ID = "SendingWebPart", SubscriptionWebPartPageURL = url + "/Subscription.aspx",
                InternalLinkBaseURL = url, SmtpHostname = "localhost", LogSending = true, LogSubscription = true, SendStatusyMail = true });
        }
        SPLimitedWebPartManager subscription = web.ProvisionPage(url + "/Subscription.aspx");
        if (subscription.WebParts.Count == 0)
        {
            subscription.SaveChanges(new SubscriptionWebPart { ID = "SubscriptionWebPart", SendingWebPartPageURL = url + "/Sending.aspx",
                ConfirmationEmailSenderEmail = "newsletter@example.com", ConfirmationEmailSenderName = "Newsletter" });
        }
    }
</script>
