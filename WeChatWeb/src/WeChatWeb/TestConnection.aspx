<%@ Page Language="C#" AutoEventWireup="true" Inherits="WeChatWeb.TestConnection" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>TestConnection</title></head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
