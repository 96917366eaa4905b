<%@ Page Language="C#" %>
<script runat="server">
    void SignIn(object sender, EventArgs e)
    {
        if (FormsAuthentication.Authenticate(user.Text, password.Text))
        {
            FormsAuthentication.RedirectFromLoginPage(user.Text, false);
        }
        message.Text = "Wrong user name or password.";
    }
</script>
<html>
<head><title>Sign in</title></head>
<body>
<form id="form" runat="server">
User <asp:TextBox id="user" runat="server" />
Password <asp:TextBox id="password" TextMode="Password" runat="server" />
<asp:Button id="signIn" Text="Sign in" OnClick="SignIn" runat="server" />
<asp:Label id="message" runat="server" />
</form>
</body>
</html>
