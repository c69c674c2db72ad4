<%@ WebHandler Language="C#" Class="WeChatWeb.SaveWeChatDataTELVOTIX" %>
