/*
 * Builds signed request envelopes for a backend. GetSign flattens the data object by reflection
 * through getProperties, then sorts and joins its non-empty values. It appends the timestamp and a
 * fixed literal, upper-case URL-encodes the string with EncodeUrl and hashes it with MD5.
 * GetPostMsg takes one timestamp from GetTimeStamp, signs the data with it, and puts sign,
 * timestamp, openid, publicid and data into an AppHtml5Interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Configuration;

namespace WeChatProc.WeChatMsg
{
    /// <summary>
    /// 微信支付
    /// </summary>
    public class WeChatPayProc
    {
        /// <summary>
        /// 
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        public static string GetSign(object obj, int timeStamp)
        {
            //创建对象
            string[] keyArray = null;
            string[] valueArray = null;
            List<DataParam> Params = new List<DataParam>();
            List<string> listParam = new List<string>();
            List<string> listValue = new List<string>();

            //根据反射获取参数集合,此参数不排序
            getProperties(obj, Params, "");
            // Entries with null or empty values are dropped, so an unset property does not appear
            // in the signed string at all.
            foreach (DataParam s in Params)
            {
                if (s.value != null && s.value.Length > 0)
                {
                    listParam.Add(s.key);
                    listValue.Add(s.value);
                }
            }
            // Keys and values are kept in parallel lists, and Array.Sort below reorders the value
            // array in step with the keys using the default string comparer. For example, b="2",
            // a="1" and c="" with timestamp 1000 give "a=1&b=2", then "a=1&b=21000" followed by
            // the literal.
            keyArray = listParam.ToArray();
            valueArray = listValue.ToArray();

            //排序
            Array.Sort(keyArray, valueArray);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < keyArray.Length; i++)
            {
                sb.Append(keyArray[i]).Append("=").Append(valueArray[i]).Append("&");
            }
            // Drops the trailing '&'. Math.Max prevents a negative length when no value is
            // non-empty, and the string is then only the timestamp and literal.
            string signParams = sb.ToString().Substring(0, Math.Max(sb.Length - 1, 0));
            StringBuilder sbSecond = new StringBuilder();
            sbSecond.Append(timeStamp.ToString());
            sbSecond.Append("12345678");

            // Appended with no separator, directly after the last value.
            signParams += sbSecond.ToString();

            signParams = EncodeUrl(signParams);
            //UrlEncode   微信的UrlEncode 是大写
            //http://mp.weixin.qq.com/wiki/index.php?title=%E5%85%AC%E4%BC%97%E5%B9%B3%E5%8F%B0%E6%94%AF%E4%BB%98ios%E6%8E%A5%E5%85%A5%E6%8C%87%E5%BC%95
            //例如%3a%2f%2f要全部改成大写

            //加密成md5字符
            string psSign = CommonFunction.MD5Encrypt(signParams);

            return psSign;
        }


        /// <summary>
        /// 根据所传对象获取数组参数
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="Params"></param>
        private static void getProperties(object obj, List<DataParam> Params, string parentCode = "")
        {
            // Flattens obj's public instance properties into Params. Value types and strings
            // become "Name" or "parent.Name". List-typed properties add one entry per scalar
            // property of each element, keyed "Name[000].child", "Name[001].child". Other classes
            // deriving directly from object recurse with the property name as prefix.
            PropertyInfo[] properties = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo p in properties)
            {
                string sParam = p.Name;
                object sValue = p.GetValue(obj, null);

                //string
                //Value
                if (p.PropertyType.IsValueType || p.PropertyType.Name.StartsWith("String"))
                {
                    DataParam pm = new DataParam();
                    Params.Add(pm);
                    // parentCode holds only the immediate property name, so a property two levels
                    // down is keyed "Inner.x", not "Outer.Inner.x".
                    if (parentCode.Length > 0)
                        pm.key = parentCode + "." + sParam;
                    else
                        pm.key = sParam;
                    pm.value = sValue == null ? null : sValue.ToString();
                }
                    //Array    
                else if (p.PropertyType.Name.StartsWith("List"))
                {
                    List<DataParam> pmListSub = new List<DataParam>();
                    string recParentCode = p.Name;
                    int dataCount = 0;


                    // The as-cast to IEnumerable<object> succeeds only for lists of reference
                    // types, so a null list or a list of a value type such as List<int> adds
                    // nothing.
                    if (sValue as IEnumerable<object> != null)
                    {
                        foreach (object objChild in (IEnumerable<object>)sValue)
                        {

                            PropertyInfo[] childProperties = objChild.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
                            foreach (PropertyInfo childp in childProperties)
                            {
                                string childParam = childp.Name;
                                object childValue = childp.GetValue(objChild, null);
                                // Only scalar properties of each element are taken; objects or
                                // lists nested inside an element are skipped.
                                if (childp.PropertyType.IsValueType || childp.PropertyType.Name.StartsWith("String"))
                                {
                                    //以数组类型传进来的数据 只有recParenCode！=""
                                    DataParam pm = new DataParam();
                                    Params.Add(pm);
                                    // The index is padded to three digits so that indexes up to
                                    // 999 sort in numeric order, e.g. Items[002] before
                                    // Items[010].
                                    if (recParentCode.Length > 0)
                                        pm.key = recParentCode + "[" + dataCount.ToString().PadLeft(3, '0') + "]." + childParam;
                                    else
                                        pm.key = childParam;
                                    pm.value = childValue == null ? null : childValue.ToString();
                                }
                            }
                            dataCount++;
                        }
                    }
                }

                    //Object
                else if (p.PropertyType.BaseType.Name.StartsWith("Object"))
                {
                    // Only properties whose type's base type is object reach here, and a null
                    // value adds nothing.
                    if (sValue != null)
                    {
                        List<DataParam> pmListSub = new List<DataParam>();
                        string recParentCode = p.Name;
                        getProperties(sValue, pmListSub, recParentCode);
                        for (int i = 0; i < pmListSub.Count; i++)
                        {
                            Params.Add(pmListSub[i]);
                        }
                    }
                }



            }
        }

        /// <summary>
        /// 转换Url字符
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string EncodeUrl(string str)
        {
            if (str == null)
            {
                return null;
            }
            // HttpUtility.UrlEncode writes spaces as '+' and leaves '*', '(' and ')' unencoded, so
            // these are swapped for their percent forms. For example, "a b(1)" becomes
            // "a%20b%281%29".
            String url = HttpUtility.UrlEncode(str, Encoding.UTF8).Replace("+", "%20").Replace("*", "%2A").Replace("(", "%28").Replace(")", "%29");
            // UrlEncode emits lower-case hex such as "%3d". The regex upper-cases each escape to
            // "%3D" and leaves literal letters untouched.
            return REG_URL_ENCODING.Replace(url, m => m.Value.ToUpperInvariant()); // replace lower-case chars
        }

        private static Regex REG_URL_ENCODING = new Regex("%[a-f0-9]{2}");



        /// <summary>
        /// 获取当前时间格式化UTC
        /// </summary>
        /// <returns></returns>
        public static int GetTimeStamp()
        {
            // Whole seconds since the Unix epoch in UTC; Convert.ToInt32 rounds the fractional
            // part to the nearest second.
            return Convert.ToInt32((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds);
        }

        public static void WriteErrorLog(string sb)
        {
            DateTime TN = System.DateTime.Now;
            // Today's local date is the log message and sb is its argument, with null logged as an
            // empty string.
            CommonFunction.BfLog.Error(TN.ToString("yyyy-MM-dd"), new object[] { sb == null ? "" : sb });
        }

        /// <summary>
        /// 根据需求 获取对象类型的sing、timestamp，并赋值
        /// </summary>
        /// <param name="data"></param>
        /// <param name="postData"></param>
        public static void GetPostMsg(object data, string unionId, string openId, out AppHtml5Interface postData)
        {
            postData = new AppHtml5Interface();
            //UTC时间戳
            int timeStamp = GetTimeStamp();
            // One timestamp feeds both the sign and postData.timestamp, so the two always match.
            postData.sign = GetSign(data, timeStamp);
            postData.timestamp = timeStamp;
            postData.openid = openId;

            // The publicid setting must parse as an int; a missing setting becomes 0 through
            // Convert.ToInt32.
            postData.publicid = Convert.ToInt32(ConfigurationManager.AppSettings["publicid"]);
            postData.data = data;
            // unionId must not be null; an empty string leaves unionid unset.
            if (unionId.Length > 0)
                postData.unionid = unionId;

        }
    }
}
