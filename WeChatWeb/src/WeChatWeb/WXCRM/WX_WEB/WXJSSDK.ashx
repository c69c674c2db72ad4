<%@ WebHandler Language="C#" Class="WXCRM.WX_WEB.WXJSSDK" %>
