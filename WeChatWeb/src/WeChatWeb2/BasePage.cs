/*
 * Base page that signs visitors in through WeChat OAuth on every load. The constructor wires the
 * Load and Error handlers. On load, WeChatLogin calls ZPageCallbackNew with the current URL as
 * callback. On success, OutParameter registers a startup script exposing the unionid, the openid
 * and the configuration fragment from BaseConfigurationInfo. When the Test setting is true, only
 * openids listed in the white-list file may stay; others are redirected. Page errors are logged
 * and then cleared.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using WeChatProc;
using BravaLia.Pub;
using BFLogFactory;

public class BasePage : System.Web.UI.Page
{
    //log 
    private static LogWriter _log = new LogWriter("UiPage");
    /// <summary>
    /// _log is static and shared by all pages; the getter recreates it if it is ever null.
    /// </summary>
    public LogWriter bfLog
    {
        get
        {
            if (_log == null)
                _log = new LogWriter("UiPage");
            return _log;
        }
    }
    public string V_ZYTIT;
    public string V_Phone;
    public string V_PhoneTime;
    public string V_ParkTIT;

    public string V_PublicId;
    public BasePage()
    {
        this.Error += new EventHandler(BasePage_Error);
        this.Load += new EventHandler(BasePage_Load);
    }
    /// <summary>
    /// 页面输出OPENID/UNIONID等变量
    /// </summary>
    /// <param name="page"></param>
    /// <param name="interf_in"></param>
    public void OutParameter(Page page, WeChatProc.WeChatOAuth2.ZReturnOpenId interf_in)
    {
        WeChatWeb.BaseConfigurationInfo bcinfo = new WeChatWeb.BaseConfigurationInfo();
        // For example, unionid u1 and openid o1 give var firstId='u1',secoundId='o1' followed by
        // ,publicId=… and the rest of the fragment ending in ;.
        string str = "var firstId='" + interf_in.unionid + "',secoundId='" + interf_in.openid + "'" + bcinfo.PageBaseScriptStrs;

        // With the same key and type, the script is emitted only once per page even if this is
        // called again. The true argument wraps it in script tags.
        page.ClientScript.RegisterStartupScript(this.GetType(), "BasePageScript", str, true);
    }

    void BasePage_Load(object sender, EventArgs e)
    {
        WeChatLogin();
    }

    /// <summary>
    /// 页面调用微信接口获取微信相关必要的信息
    /// </summary>
    private void WeChatLogin()
    {
        WeChatProc.WeChatOAuth2 oauth2 = new WeChatProc.WeChatOAuth2();
        WeChatProc.WeChatOAuth2.ZReturnOpenId zReturnOpenId = new WeChatProc.WeChatOAuth2.ZReturnOpenId();
        string t = string.Empty;
        string callbackUrl = HttpContext.Current.Request.Url.AbsoluteUri.ToString();
        string msg = string.Empty;
        // A false return with an empty msg is not logged.
        bool bFlag = oauth2.ZPageCallbackNew(this.Page, callbackUrl, out zReturnOpenId, out msg);
        if (!bFlag)
        {
            if (!string.IsNullOrEmpty(msg))
            {
                bfLog.Error("WeChatLogin-ZPageCallback-error," + msg);
            }
        }
        else
        {
            OutParameter(this.Page, zReturnOpenId);

            #region "测试阶段白名单"

            // A missing Test key converts to false. Any value other than true or false throws, and
            // that exception reaches BasePage_Error.
            bool testFlag = Convert.ToBoolean(ConfigurationManager.AppSettings["Test"]);         
            if (testFlag)
            {
                //意见稿阶段,用户名单Begin,过滤数据
                LogFileReader lfr = new LogFileReader();
                string path = HttpContext.Current.Server.MapPath("/WeChatData/");
                string src = lfr.readFilestr_GB2312(path + "ListOfWhiteListPersonnel.TXT");
                bool blv = false;
                if (src.Length > 0)
                {
                    // The file holds JSON with a White list of entries carrying openid. An empty
                    // file leaves blv false, so every visitor is redirected.
                    WeChatWhileList whilelists = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatWhileList>(src);
                    for (int i = 0; i <= whilelists.White.Count - 1; i++)
                    {
                        if (whilelists.White[i].openid == zReturnOpenId.openid)
                        {
                            blv = true;
                            break;
                        }
                    }
                }
                //第三方用户，返回错误页面

                if (blv == false)
                {
                    // false lets the current page finish its lifecycle instead of ending the
                    // response at once.
                    Response.Redirect("~/WeChatUpdate.aspx", false);
                }

                //意见稿阶段,用户名单End
            }
            #endregion //"测试阶段白名单"
        }
    }

    /// <summary>
    /// 是否为微信浏览器
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    public bool isWeiXinBrowser(Page page)
    {
        // Case-insensitive check for the micromessenger marker in the user agent; a missing
        // request or user agent gives false.
        return page.Request != null && page.Request.UserAgent != null && page.Request.UserAgent.ToLower().Contains("micromessenger");
    }

    void BasePage_Error(object sender, EventArgs e)
    {
        Exception ex = Server.GetLastError();
        bfLog.Error("BasePage_Error：", ex);
        // Clearing the error stops ASP.NET from showing its own error page.
        Server.ClearError();
    }

    public static void WriteErrorLog(string sb)
    {
        DateTime now = DateTime.Now;
        CommonFunction.BfLog.Info(now.ToString("yyyy-MM-dd"), sb ?? "");
    }

    public string GetRequestParam(string keyName)
    {
        string value = string.Empty;
        // Request[] searches the query string, form, cookies and server variables; a missing key
        // yields an empty string.
        if (this.Page.Request[keyName] != null)
        {
            value = this.Page.Request[keyName].ToString();
        }
        return value;
    }
}
