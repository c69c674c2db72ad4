/*
 * Checks that the LAN interface is reachable: it sends a GET to WXHandler.ashx under the
 * lanInterfaceUrl setting and writes the reply text, or the error message if the request failed.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using WeChatProc;


namespace WeChatWeb
{
    public partial class TestConnection : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {


            string errmsg = string.Empty;
            string url = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WXHandler.ashx";


            string temp = string.Empty;
            bool s = CommonFunction.SendHttpGetRequest(out errmsg, url, out temp);

            Response.Write((s ? temp : errmsg));
            

        }
    }
}
