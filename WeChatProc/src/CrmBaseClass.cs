/*
 * Declares data-only shapes for a WeChat integration: auto-reply keyword rules and their reply
 * content, a cached menu tree, menu click logs, a generic API envelope, public-account
 * credentials, and mini-program login, phone-number and step-count payloads. No type here has
 * behaviour; constructors and field initialisers only set defaults, so most strings start empty
 * and numbers zero. Reply data nests from WeChatAnwser to WeChatAnwserList to WeChatAnwserListItem
 * to WeChatResponseType_News. The decrypted mini-program types share WX_R_EncryptedWaterMarkInfo.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
namespace WeChatProc
{
  /// <summary>
  /// Acts only as a container for the nested types below; its constructor is empty, so an instance
  /// holds no state.
  /// </summary>
  public  class  CrmBaseClass
    {
        public CrmBaseClass()
        {
        
        }
       
        //关注自动回复处理
        public class WeChatAnwser
        {

            /// <summary>
            /// Starts as an empty list, so rules can be added without a null check.
            /// </summary>
            public List<WeChatAnwserList> keyWord = new List<WeChatAnwserList>();
        }

        public class WeChatAnwserList
        {

            public int iAskid = 0;
            public string sAsk = string.Empty; //关键字

            public string sAnswer = string.Empty;
            public int iType = 0;//iType 如果是1 是直接文本 如果是2 关键字 除了1和2意外有其他情况。返回为空
            /// <summary>
            /// Starts null, unlike the string fields, so code reading a rule must check it before
            /// dereferencing.
            /// </summary>
            public WeChatAnwserListItem item = null;

        }

        public class WeChatSendMessageList
        {
            public string url = string.Empty;
        }


        public class WeChatAnwserListItem
        {
            public string sDm = string.Empty;//回复代码



            public  string sWeChat_MsgType = string.Empty; //微信消息类型 文本 音频 图文
            public   string sText = string.Empty;//消息内容
            public string sWeChat_Musicid = string.Empty;//音频代码
            public string sWeChat_Title = string.Empty;//标题
            public string sWeChat_Description = string.Empty;//描述
            public string sMusic_url = string.Empty;//语音地址

            public int iGzjlbh = 0;
        
            /// <summary>
            /// Starts null rather than as an empty list, so readers must check it before iterating.
            /// </summary>
            public List<WeChatResponseType_News> Articles = null;
        }

        public  class WeChatResponseType_News
        {
            public string sTitle = string.Empty;//标题
            public string sDescription = string.Empty;//描述
            public string sPicUrl = string.Empty;//图片
            public string sUrl = string.Empty;//网址
        }

        /// <summary> 菜单缓存
        ///  按钮(一级菜单)
        ///       -->菜单(可能有二级菜单)
        ///           -->回复规则
        /// </summary>
        public class WeChatMenuListCache
        {
            /// <summary>
            /// Starts null, unlike WeChatAnwser.keyWord, so a cache that was never filled differs
            /// from one filled with no items.
            /// </summary>
            public List<WeChatMenuListCacheItem> EventKey = null;
        }

        public class WeChatMenuListCacheItem
        {
            public string sDm = string.Empty;//菜单编号

            public string sName = string.Empty;//菜单名称
            public int iType = 0;//菜单类型
            public string sInerCode = string.Empty;//菜单事件
            public string sUrl = string.Empty;//菜单链接
            /// <summary>
            /// Held as text, whereas WeChatAnwserList.iAskid is an int, so matching a menu item to
            /// its reply rule needs a conversion.
            /// </summary>
            public string sAskId = string.Empty;//回复规则
            public string sXmlString = string.Empty;//Xml 字符串
        }

        public class PostDataMenuLog
        {
            public string sName = string.Empty;//菜单名称
            public string sInerCode = string.Empty;//菜单事件
            public string sOpenId = string.Empty;//微信OpenId
            public int iPublicId = 0;//被调用公众号Id
        }

        public  class CrmAppInterface
        {
            /// <summary>
            /// Every number defaults to 0 and data to null, so an envelope built without
            /// assignments reads as zero status with no payload.
            /// </summary>
            public int apiStatus=0;
            public int sysStatus = 0;
            public object data = null;
            public string info = string.Empty;
            public int timestamp = 0;
            public int isVip = 0;
            public int code = 0;
        }
    }

    public class Param_WeChatGetAPPID
    {
      /// <summary>
      /// 授权方appid
      /// </summary>
        public string m_authId { get; set; }
      /// <summary>
      /// 公众号ID
      /// </summary>
        public int publicId { get; set; }

        /// <summary>
        /// Sets empty text and 0 so a fresh instance has no null members.
        /// </summary>
        public Param_WeChatGetAPPID()
        {
            m_authId = string.Empty;
            publicId = 0;

        }
    }
    public class Param_WeChatAPPID
    {
        public string appId { get; set; }
        public string appsecret { get; set; }
        public string token { get; set; }
        public string EncodingAESKey { get; set; }
        public int publicId { get; set; }



        /// <summary>
        /// Defaults every credential to an empty string and publicId to 0.
        /// </summary>
        public Param_WeChatAPPID()
        {
            publicId = 0;
            appId = string.Empty;
            appsecret = string.Empty;
            token = string.Empty;
            EncodingAESKey = string.Empty;


        }
    }

    /// <summary>
    /// The Serializable attribute lets runtime serializers that require it accept this type.
    /// </summary>
    [System.Serializable]
    public class WeiXinXcxSessionInfo
    {
        /// <summary>
        /// The lowercase names match the keys WeChat returns from the mini-program session
        /// exchange, so a JSON deserializer can map them by name.
        /// </summary>
        public string openid { get; set; }
        public string session_key { get; set; }
        public string unionid { get; set; }
    }



    [System.Serializable]
    public  class MiniAppToServerParam 
    {
       
        //版本号
        public string ver { get; set; }
       
        //公众号
        public int publicid { get; set; }
        //是否检验openid 和 Session_key
        public bool checkLogin { get; set; }
        //数据

        public object data { get; set; }

        public int timestamp { get; set; }





    
        //唯一标识 微信服务器获得 openid=dadsad&unionid=sadadad
        public string openid { get; set; }
        //unionid
        public string unionid { get; set; }

        //post传过来的签名
        public string sign { get; set; }

       // 授权用户ID
        public string m_authId { get; set; }
        /// <summary>
        /// checkLogin defaults to true. m_authId defaults to the text "0" rather than an empty
        /// string, and data stays null until a caller sets it.
        /// </summary>
        public MiniAppToServerParam()
        {
            ver = string.Empty;
            sign = string.Empty;
            data = null;
            timestamp = 0;
            openid = string.Empty;
            unionid = string.Empty;
            checkLogin = true;
            publicid = 0;
            m_authId = "0";

        }
   
    }

    /// <summary>
    /// A plain string pair; both members start empty rather than null.
    /// </summary>
    public class DataParam
    {
        /// <summary>
        /// key
        /// </summary>
        public string key = string.Empty;
        /// <summary>
        /// 值
        /// </summary>
        public string value = string.Empty;

    }






    #region 小程序




    [System.Serializable]
    public class MiniAppGetUserLoginTokenParam
    {
        public string code = string.Empty;
        public string userInfo = string.Empty;
        public string rawData = string.Empty;
        public string signature = string.Empty;
        /// <summary>
        /// encryptedData and iv travel together because decrypting the user payload needs both,
        /// plus the session key.
        /// </summary>
        public string encryptedData = string.Empty;
        public string iv = string.Empty;

    }



    [System.Serializable]
    public class WX_R_encryptedDataInfo
    {
        /// <summary>
        /// Uses WeChat's camelCase keys (openId, unionId), whereas WeiXinXcxSessionInfo uses
        /// lowercase openid and unionid, so the two types do not map the same JSON by name.
        /// </summary>
        public string openId;
        public string nickName;
        public string gender;
        public string city;
        public string province;
        public string country;
        public string avatarUrl;
        public string unionId;
        public string phoneNumber;
        public string purePhoneNumber;
        public string countryCode;
        public WX_R_EncryptedWaterMarkInfo watermark;
    }



    [System.Serializable]
    public class MiniAppGetUserPhoneParam
    {
        /// <summary>
        /// Carries the same encryptedData and iv pair as the login parameter, plus an optional
        /// cloudID.
        /// </summary>
        public string code = string.Empty;
        public string encryptedData = string.Empty;
        public string iv = string.Empty;
        public string cloudID = string.Empty;


    }

    /// <summary>
    /// 获取手机号返回C#对象
    /// </summary>
    public class MiniAppGetUserPhoneResult
    {
        /// <summary>
        /// Holds the same phone fields and watermark as WX_R_encryptedDataInfo, so one decrypted
        /// phone payload fits either type.
        /// </summary>
        public string phoneNumber;
        public string purePhoneNumber;
        public string countryCode;
        public WX_R_EncryptedWaterMarkInfo watermark;
    }


    /// <summary>
    /// 微信运动返回对象
    /// </summary>
    public class MiniAppGetUserRunDataResult
    {
        
        /// <summary>
        /// Left null when not deserialised, so readers must check it before iterating.
        /// </summary>
        public List<stepInfoList> stepInfoList;
        public WX_R_EncryptedWaterMarkInfo watermark;
    }

    /// <summary>
    /// 微信运动数据
    /// </summary>
    public class stepInfoList
    {
        /// <summary>
        /// The timestamp is kept as text while step is an int; converting the timestamp to a date
        /// needs explicit parsing.
        /// </summary>
        public string timestamp;
        public int step;
    }



    [System.Serializable]
    public class WX_R_EncryptedWaterMarkInfo
    {
        /// <summary>
        /// appid and timestamp let a reader confirm the decrypted data was issued for this app.
        /// Both are strings, including the timestamp.
        /// </summary>
        public string appid;
        public string timestamp;
    }







    #endregion


}
