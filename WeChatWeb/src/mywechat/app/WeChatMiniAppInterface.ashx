<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatMiniAppInterface" %>
