<%@ Application Language="C#" Inherits="WeChatWeb.Global" %>
