<%@ WebHandler Language="C#" Class="WeChatWeb.CYWXIF" %>
