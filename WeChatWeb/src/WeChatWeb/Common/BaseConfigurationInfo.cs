/*
 * Reads application settings lazily and caches them per instance. Each property checks its backing
 * field and, while that is null or empty, reads the matching appSettings key. When the key is
 * absent it uses an empty string or a fixed default. PageBaseScriptStrs combines several of the
 * other properties into a JavaScript fragment that BasePage appends to its startup script. Since
 * the cache lives in instance fields, each new instance reads the configuration again.
 */
using System.Configuration;
using System.Linq;
using System.Text;

namespace WeChatWeb
{
    public class BaseConfigurationInfo
    {
        /// <summary>
        /// Backing caches. A setting that is present but empty stays empty here, so its key is
        /// looked up again on every access.
        /// </summary>
        private string _appid;
        private string _appsecret;
        private string _publicid;
        private string _interfaceurl;
        private string _registercardurl;
        private string _bandcardurl;
        private string _interfaceparkurl;
        private string _parkingkey;
        private string _interfacecrmurl;
        private string _token;
        private string _pageBaseScriptStrs;
        private string _title;
        private string _customphone;
        private string _customtime;

        /// <summary>
        /// Held as strings. The defaults used when a key is missing are text too, so callers must
        /// parse them themselves.
        /// </summary>
        private string _counter_conpon;

        private string _counter_codeconpon;

        private string _waittotalsec;
        private string _reqintervalsec;
        private string des3_key_miniApp;

        /// <summary>
        /// Cached after the first non-empty read, and emitted into PageBaseScriptStrs.
        /// </summary>
        public string PublicId
        {
            get
            {
                if (string.IsNullOrEmpty(_publicid))
                {
                    // appSettings returns null for a missing key, which becomes an empty string
                    // here rather than null; the other properties follow the same pattern.
                    _publicid = ConfigurationManager.AppSettings["publicid"] == null ? string.Empty : ConfigurationManager.AppSettings["publicid"].ToString();
                }
                return _publicid;
            }
        }

        public string WeChatAppId
        {
            get
            {
                if (string.IsNullOrEmpty(_appid))
                {
                    _appid = ConfigurationManager.AppSettings["appId"] == null ? string.Empty : ConfigurationManager.AppSettings["appId"].ToString();
                }
                return _appid;
            }
        }
        public string WeChatAppSecret
        {
            get
            {
                if (string.IsNullOrEmpty(_appsecret))
                {
                    _appsecret = ConfigurationManager.AppSettings["appsecret"] == null ? string.Empty : ConfigurationManager.AppSettings["appsecret"].ToString();
                }
                return _appsecret;
            }
        }
        /// <summary>
        /// InterfaceUrl, RegisterCardUrl, BandCardUrl, InterfaceParkUrl, ParkingKey and
        /// InterfaceCRMUrl all flow into PageBaseScriptStrs, so a change to any of them reaches
        /// pages through the startup script.
        /// </summary>
        public string InterfaceUrl
        {
            get
            {
                if (string.IsNullOrEmpty(_interfaceurl))
                {
                    _interfaceurl = ConfigurationManager.AppSettings["interfaceUrl"] == null ? string.Empty : ConfigurationManager.AppSettings["interfaceUrl"].ToString();
                }
                return _interfaceurl;
            }
        }
        public string RegisterCardUrl
        {
            get
            {
                if (string.IsNullOrEmpty(_registercardurl))
                {
                    _registercardurl = ConfigurationManager.AppSettings["RegisterCardUrl"] == null ? string.Empty : ConfigurationManager.AppSettings["RegisterCardUrl"].ToString();
                }
                return _registercardurl;
            }
        }
        public string BandCardUrl
        {
            get
            {
                if (string.IsNullOrEmpty(_bandcardurl))
                {
                    _bandcardurl = ConfigurationManager.AppSettings["BandCardUrl"] == null ? string.Empty : ConfigurationManager.AppSettings["BandCardUrl"].ToString();
                }
                return _bandcardurl;
            }
        }
        public string InterfaceParkUrl
        {
            get
            {
                if (string.IsNullOrEmpty(_interfaceparkurl))
                {
                    _interfaceparkurl = ConfigurationManager.AppSettings["interfaceParkUrl"] == null ? string.Empty : ConfigurationManager.AppSettings["interfaceParkUrl"].ToString();
                }
                return _interfaceparkurl;
            }
        }
        public string ParkingKey
        {
            get
            {
                if (string.IsNullOrEmpty(_parkingkey))
                {
                    _parkingkey = ConfigurationManager.AppSettings["ParkingKey"] == null ? string.Empty : ConfigurationManager.AppSettings["ParkingKey"].ToString();
                }
                return _parkingkey;
            }
        }

        public string InterfaceCRMUrl
        {
            get
            {
                if (string.IsNullOrEmpty(_interfacecrmurl))
                {
                    _interfacecrmurl = ConfigurationManager.AppSettings["interfaceCRMUrl"] == null ? string.Empty : ConfigurationManager.AppSettings["interfaceCRMUrl"].ToString();
                }
                return _interfacecrmurl;
            }
        }

        /// <summary>
        /// Reads the lanToken key. The WeChat signature check in CYWXIF reads a separate token key
        /// directly and does not use this property.
        /// </summary>
        public string Token
        {
            get
            {
                if (string.IsNullOrEmpty(_token))
                {
                    _token = ConfigurationManager.AppSettings["lanToken"] == null ? string.Empty : ConfigurationManager.AppSettings["lanToken"].ToString();
                }
                return _token;
            }
        }

        /// <summary>
        /// Builds the fragment once per instance. It starts with a comma so it can follow a var
        /// declaration. For example, PublicId 7 and InterfaceUrl u give
        /// ,publicId=7,interfaceUrl='u' and so on, ending with ';'.
        /// </summary>
        public string PageBaseScriptStrs
        {
            get
            {
                if (string.IsNullOrEmpty(_pageBaseScriptStrs))
                {
                    StringBuilder str = new StringBuilder();
                    // publicId is emitted without quotes, so the setting must be a valid script
                    // expression such as a number. The other values are wrapped in single quotes
                    // and must not contain a single quote themselves.
                    str.Append(",publicId=").Append(PublicId);
                    str.Append(",interfaceUrl='").Append(InterfaceUrl).Append("'");
                    str.Append(",RegisterCardUrl='").Append(RegisterCardUrl).Append("'");
                    str.Append(",BandCardUrl='").Append(BandCardUrl).Append("'");
                    str.Append(",interfaceParkUrl='").Append(InterfaceParkUrl).Append("'");
                    str.Append(",ParkingKey='").Append(ParkingKey).Append("'");
                    str.Append(",interfaceCRMUrl='").Append(InterfaceCRMUrl).Append("'");
                    str.Append(",token='").Append(Token).Append("';");

                    _pageBaseScriptStrs = str.ToString();
                    // Clearing the builder does not affect the string already copied out by
                    // ToString.
                    str.Clear();
                }
                return _pageBaseScriptStrs;
            }
        }

        /// <summary>
        /// Title, CustomPhone and CustomTime are not included in PageBaseScriptStrs.
        /// </summary>
        public string Title
        {
            get
            {
                if (string.IsNullOrEmpty(_title))
                {
                    _title = ConfigurationManager.AppSettings["title"] == null ? string.Empty : ConfigurationManager.AppSettings["title"].ToString();
                }
                return _title;
            }
        }


        public string CustomPhone
        {
            get
            {
                if (string.IsNullOrEmpty(_customphone))
                {
                    _customphone = ConfigurationManager.AppSettings["CustomPhone"] == null ? string.Empty : ConfigurationManager.AppSettings["CustomPhone"].ToString();
                }
                return _customphone;
            }
        }

        public string CustomTime
        {
            get
            {
                if (string.IsNullOrEmpty(_customtime))
                {
                    _customtime = ConfigurationManager.AppSettings["CustomTime"] == null ? string.Empty : ConfigurationManager.AppSettings["CustomTime"].ToString();
                }
                return _customtime;
            }
        }

        /// <summary>
        /// Defaults to the text 0 when maxpoolcoupon is missing.
        /// </summary>
        public string CounterCoupon
        {
            get
            {
                if (string.IsNullOrEmpty(_counter_conpon))
                {
                    _counter_conpon = ConfigurationManager.AppSettings["maxpoolcoupon"] == null ? "0" : ConfigurationManager.AppSettings["maxpoolcoupon"].ToString();
                }
                return _counter_conpon;
            }
        }

        /// <summary>
        /// Defaults to the text 0 when maxpoolcodecp is missing.
        /// </summary>
        public string CounterCodeCoupon
        {
            get
            {
                if (string.IsNullOrEmpty(_counter_codeconpon))
                {
                    _counter_codeconpon = ConfigurationManager.AppSettings["maxpoolcodecp"] == null ? "0" : ConfigurationManager.AppSettings["maxpoolcodecp"].ToString();
                }
                return _counter_codeconpon;
            }
        }


        /// <summary>
        /// Defaults to the text 30 when waittotalsec is missing.
        /// </summary>
        public string WaitTotalSec
        {
            get
            {
                if (string.IsNullOrEmpty(_waittotalsec))
                {
                    _waittotalsec = ConfigurationManager.AppSettings["waittotalsec"] == null ? "30" : ConfigurationManager.AppSettings["waittotalsec"].ToString();
                }
                return _waittotalsec;
            }
        }

        /// <summary>
        /// Defaults to the text 5 when reqintervalsec is missing.
        /// </summary>
        public string ReqIntervalSec
        {
            get
            {
                if (string.IsNullOrEmpty(_reqintervalsec))
                {
                    _reqintervalsec = ConfigurationManager.AppSettings["reqintervalsec"] == null ? "5" : ConfigurationManager.AppSettings["reqintervalsec"].ToString();
                }
                return _reqintervalsec;
            }
        }

        /// <summary>
        /// Empty when des3KeyMiniApp is missing.
        /// </summary>
        public string DES3_KEY_MINIAPP
        {
            get
            {
                if (string.IsNullOrEmpty(des3_key_miniApp))
                {
                    des3_key_miniApp = ConfigurationManager.AppSettings["des3KeyMiniApp"] == null ? string.Empty : ConfigurationManager.AppSettings["des3KeyMiniApp"].ToString();
                }
                return des3_key_miniApp;
            }
        }
    }
}
