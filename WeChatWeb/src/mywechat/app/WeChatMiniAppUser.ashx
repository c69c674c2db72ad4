<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatMiniAppUser" %>
