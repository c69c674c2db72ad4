<%@ WebHandler Language="C#" Class="WeChatWeb.AppHandler" %>
