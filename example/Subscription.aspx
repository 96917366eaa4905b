<%@ Page Language="C#" Inherits="PartPage" %>
<html>
<head><title>Subscription</title></head>
<body>
<form id="form" runat="server"></form>
</body>
</html>
