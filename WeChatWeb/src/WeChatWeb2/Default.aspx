<%@ Page Language="C#" Inherits="BasePage" %>
<!DOCTYPE html>
<html>
<head><title>会员中心</title></head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
