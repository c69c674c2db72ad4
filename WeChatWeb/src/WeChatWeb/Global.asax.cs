/*
 * Application events for the site. At startup the WeChat platform data is initialised first and
 * the log queue is registered after it; the remaining handlers have no effect.
 */
using System;
using WeChatProc.WeChatPlat;

using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using BFLogFactory;
namespace WeChatWeb
{
    public class Global : System.Web.HttpApplication
    {
        void Application_Start(object sender, EventArgs e) {

            WeChatPlatform.InitiateData();
            try
            {
                // A failure to register the log queue is swallowed so startup still completes.
                BFLogFactory.LogQueue.Instance().Register();
            }
            catch (Exception ex)
            {
 

            }
        }

        void Application_End(object sender, EventArgs e)
        {
            string nowBefore = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

        }

        protected void Application_BeginRequest(Object sender, EventArgs e)
        {


        }

        protected void Application_AuthenticateRequest(Object sender, EventArgs e)
        {

        }

        protected void Application_Error(Object sender, EventArgs e)
        {

        }

        protected void Session_End(Object sender, EventArgs e)
        {

        }      
    }
}
