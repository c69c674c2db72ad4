/*
 * Validates a mini-program JSON request, turns it into the backend service's parameter object and
 * forwards it over HTTP POST; it also builds an MD5 signature from an object's public properties.
 * RequestToServer deserializes the caller's JSON and hands it to CoverToMiniAppToServerParam,
 * which checks required fields and resolves the token to a public id, openid and unionid. A
 * rejected request is answered locally with a CrmAppInterface error JSON instead of being sent.
 * GetSign flattens an object through getProperties, sorts the pairs by key, joins them, adds a
 * suffix, percent-encodes the text with EncodeUrl and hashes it. The only shared state is the
 * static regex EncodeUrl uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using static WeChatProc.CommonFunction;
using static WeChatProc.CrmBaseClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace WeChatProc
{
    public class MiniAppManagerInterface
    {
        /// <summary>
        /// Matches a percent escape whose hex digits are lowercase or numeric; EncodeUrl uses it to
        /// rewrite escapes such as "%2f" as "%2F".
        /// </summary>
        private static Regex REG_URL_ENCODING = new Regex("%[a-f0-9]{2}");

        /// <summary>
        /// Returns true both when the forward succeeds and when validation rejects the request,
        /// because the rejection is written into sResponseData as JSON. It returns false only when
        /// the HTTP send reports failure or something throws; rMsg carries the message in every
        /// case.
        /// </summary>
        public static bool RequestToServer(string url, string sReqData, out string sResponseData,out string rMsg)
        {
            bool result = false;
            string sdReqData = string.Empty;
            rMsg = string.Empty;
            sResponseData = string.Empty;
            try
            {
                // Malformed JSON throws here and ends in the catch below; a null result is
                // rejected by CoverToMiniAppToServerParam with code 1.
                MiniAppOuterInterfaceParam reqParam = JsonConvert.DeserializeObject<MiniAppOuterInterfaceParam>(sReqData);
                MiniAppToServerParam toServerParam = null;
                int errorCode = CoverToMiniAppToServerParam(reqParam, out toServerParam, out rMsg);
                if (errorCode != 0)
                {
                    // The status fields are set to 1 for every conversion error; code 2, a missing
                    // or invalid token while login is required, also sets isVip to 3 so the caller
                    // can tell it from a missing parameter.
                    InterfaceLog.Error("MiniAppManagerInterface.RequestToServer-covert", url, sReqData, errorCode, rMsg);
                    CrmAppInterface appInterface = new CrmAppInterface();
                    appInterface.sysStatus = 1;
                    appInterface.apiStatus = 1;
                    appInterface.info = rMsg;
                    if (errorCode == 2)
                    {
                        appInterface.isVip = 3;
                    }
                    sResponseData = JsonConvert.SerializeObject(appInterface);
                    // Returning true lets the caller pass the error JSON on as an ordinary
                    // response.
                    result = true;
                    return result;
                }
                

                sdReqData = JsonConvert.SerializeObject(toServerParam);                
                // Both rMsg and sResponseData are overwritten with what the POST helper reports.
                result = CommonFunction.SendHttpPostRequest(out rMsg, url, sdReqData, out sResponseData);
            }
            catch (Exception ex)
            {
                // Any exception from deserializing, serializing or sending gives false with a
                // fixed message; the raw request is logged with it.
                rMsg = "小程序调用调用服务接口异常";
                result = false;
                InterfaceLog.Error("MiniAppManagerInterface.RequestToServer", url, sReqData, ex);
            }


            return result;
        }

        /// <summary>
        /// 转换成调用服务的参数
        /// </summary>
        /// <param name="outerParam"></param>
        /// <param name="serverParam"></param>
        /// <returns></returns>
        public static int CoverToMiniAppToServerParam(MiniAppOuterInterfaceParam outerParam,out MiniAppToServerParam serverParam,out string rMsg)
        {
            rMsg = string.Empty;
            serverParam = null;
            // Every early return below reports 1 unless it sets 2; 0 is only reached after
            // serverParam is fully built. serverParam stays null on any non-zero result.
            int result = 1;
            if (outerParam == null)
            {
                rMsg = "接口参数缺失";
                return result;
            }

            if (string.IsNullOrEmpty(outerParam.ver))
            {
                rMsg = "接口参数缺失:ver";
                
                return result;
            }
            if (outerParam.data == null)
            {
                rMsg = "接口参数缺失:data";
                return result;
            }
            if(outerParam.checkLogin == 0 && string.IsNullOrEmpty(outerParam.token))
            {
                rMsg = "接口参数缺失:token";
                result = 2;
                return result;
            }
            int dbPublicid = -1;
            string openid = string.Empty;
            string unionid = string.Empty;
            string appid = string.Empty;
            
            if (!string.IsNullOrEmpty(outerParam.token))
            {
                // The token's public id must match the request's. A failed lookup or a mismatch
                // rejects the call only when login is required; otherwise processing goes on.
                bool b = MiniAppManagerUser.GetUserTokeninfo(outerParam.token, out dbPublicid, out openid, out unionid);
                if ((!b || dbPublicid != outerParam.publicid) && outerParam.checkLogin == 0)
                {
                    rMsg = "接口参数无效:token";
                    result = 2;
                    return result;
                }
            }
            


            serverParam = new MiniAppToServerParam();
            // This branch matters only when login is not required, since a mismatch with
            // checkLogin 0 was already rejected. Example: token for public id 5, request for 7,
            // checkLogin 1 gives publicid 7 with empty openid and unionid, so the service sees no
            // user.
            if (dbPublicid > 0)
            {
                if (dbPublicid == outerParam.publicid)
                {
                    serverParam.publicid = dbPublicid;
                }
                else
                {
                    //其他公众号的Token不带用户
                    serverParam.publicid = outerParam.publicid;
                    openid = string.Empty;
                    unionid = string.Empty;
                }
            }
            else
            {
                // Without a usable token dbPublicid stays at -1, so the request's own public id is
                // used and openid and unionid remain empty.
                serverParam.publicid = outerParam.publicid;
            }
            serverParam.ver = outerParam.ver;
            serverParam.checkLogin = (outerParam.checkLogin == 0);
            // The data payload is forwarded as its string form, not as a nested object.
            serverParam.data = outerParam.data.ToString();
            serverParam.timestamp = outerParam.timestamp;
            serverParam.openid = openid;
            serverParam.unionid = unionid;
            serverParam.m_authId = outerParam.m_authId;
            // The sign is a fixed literal here; GetSign is not called on this path.
            serverParam.sign = "test123456";
            result = 0;
            return result;
        }

        /// <summary>
        /// 获取签名方式
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        public static string GetSign(object obj, int timeStamp)
        {
            
            string result = string.Empty;
            string[] keyArray = null;
            string[] valueArray = null;
            List<DataParam> Params = new List<DataParam>();
            List<string> keyList = new List<string>();
            List<string> valueList = new List<string>();
            // Collects the object's readable members as key/value pairs; nested objects and list
            // items arrive with prefixed keys.
            getProperties(obj, Params);
            foreach (DataParam item in Params)
            {
                // Null or empty values are dropped, so they affect neither the joined text nor the
                // hash.
                if (item.value != null && item.value.Length>0)
                {
                    keyList.Add(item.key);
                    valueList.Add(item.value);
                }
            }
            keyArray = keyList.ToArray();
            valueArray = valueList.ToArray();
            // Sorts the values together with their keys using the default string comparer, so the
            // order is culture-sensitive. Example: keys ver, data, publicid become data, publicid,
            // ver.
            Array.Sort(keyArray, valueArray);
            StringBuilder sb1 = new StringBuilder();
            for (int i = 0; i < keyArray.Length; i++)
            {
                sb1.Append(keyArray[i]).Append("=").Append(valueArray[i]).Append("&");
            }
            // Drops the trailing '&'. Example: "a=1&b=2&" becomes "a=1&b=2"; with no pairs the
            // length stays 0 thanks to Math.Max.
            string md5str = sb1.ToString().Substring(0, Math.Max(sb1.Length - 1, 0));
            StringBuilder sb2 = new StringBuilder();
            // The timestamp is appended only when positive, and always before the fixed suffix.
            if(timeStamp > 0)
            {
                sb2.Append(timeStamp.ToString());
            }
            sb2.Append("12345678");
            md5str += sb2.ToString();
            // The whole string, '=' and '&' included, is percent-encoded before hashing, so "a=1"
            // is hashed as "a%3D1".
            md5str = MiniAppManagerInterface.EncodeUrl(md5str);
            result = CommonFunction.MD5Encrypt(md5str);
            return result;
             
        }

        /// <summary>
        /// 利用反射获取所有属性的名称和值
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="Params"></param>
        /// <param name="parentCode"></param>
        private static void getProperties(object obj, List<DataParam> Params, string parentCode = "")
        {
            
            // Only public instance properties are read; public fields are not, so an object whose
            // members are all fields adds no pairs.
            PropertyInfo[] PropertyInfoArray = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo pInfo in PropertyInfoArray)
            {
                string strName = pInfo.Name;    // 获取属性名称
                object value = pInfo.GetValue(obj, null);   // 获取属性值

                // Strings and value types become leaves. At top level the key is the property
                // name; inside a recursive call it is prefixed with the parent property name and a
                // dot.
                if (pInfo.PropertyType.IsValueType || pInfo.PropertyType.Name.StartsWith("String"))  // 值类型
                {
                    DataParam item = new DataParam();  // 属性名称 + 属性值;
                    Params.Add(item);
                    if (parentCode.Length>0) item.key = parentCode + "." + strName; else item.key = strName;
                    // Null values are stored as null and later skipped by GetSign.
                    item.value = value != null ? value.ToString() : null;
                }
                else if (pInfo.PropertyType.Name.StartsWith("List"))    // List
                {
                    List<DataParam> list = new List<DataParam>();
                    string parentCodeNew = pInfo.Name;
                    int i = 0;

                    // The cast relies on covariance, which works only for reference-type elements;
                    // a list of ints or another value type yields null and adds nothing.
                    IEnumerable<object> enumerable = value as IEnumerable<object>;
                    if (enumerable != null)
                    {
                        foreach (object element in enumerable)
                        {
                            // Only the leaf properties of each element are taken; object-valued
                            // members inside an element are not walked.
                            PropertyInfo[] PropertyInfoArray2 = element.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
                            foreach (PropertyInfo pInfo2 in PropertyInfoArray2)
                            {
                                string strName2 = pInfo2.Name;    // 获取属性名称
                                object value2 = pInfo2.GetValue(element, null);   // 获取属性值

                                if (pInfo2.PropertyType.IsValueType || pInfo2.PropertyType.Name.StartsWith("String"))  // 值类型
                                {
                                    DataParam item = new DataParam();  // 属性名称 + 属性值;
                                    Params.Add(item);
                                    // Keys take the form items[000].name; the index is zero-padded
                                    // to three digits so that element 2 sorts before element 10.
                                    // The prefix is this property's name only, not parentCode.
                                    if (parentCodeNew.Length>0) item.key =  parentCodeNew + "[" + i.ToString().PadLeft(3, '0') + "]." + strName2; else item.key = strName2;
                                    item.value = value2 != null ? value2.ToString() : null;
                                }

                            }
                            i++;
                        }
                    }
                }else if (pInfo.PropertyType.BaseType.Name.StartsWith("Object"))  // 对象类型
                {
                    if (value != null)
                    {
                        List<DataParam> list = new List<DataParam>();
                        string parentCodeNew = pInfo.Name;
                        getProperties(value, list, parentCodeNew);
                        for (int x = 0; x < list.Count; x++)
                        {
                            Params.Add(list[x]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 根据RFC 3986标准，转义URL中的字符，用于OAth请求参数的url转义
        /// http://bbs.csdn.net/topics/390509167
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string EncodeUrl(string str)
        {
            // A null input gives null; an empty one gives an empty string.
            if (str == null) return null;
            //转大写
            string result = HttpUtility.UrlEncode(str, Encoding.UTF8).Replace("+", "%20").Replace("*", "%2A").Replace("(", "%28").Replace(")", "%29");
            // Example: "a=(1)" is URL-encoded as "a%3d(1)", then the replacements give
            // "a%3d%281%29" and the regex gives "a%3D%281%29". Spaces end up as "%20", not "+".
            return REG_URL_ENCODING.Replace(result, m => m.Value.ToUpperInvariant());
        }
    }

}
