/*
 * Looks up navigation data cached per public account and home type, reading the shared
 * HttpRuntime.Cache through its own key helpers. Keys take the form "BLL_" + key + "_" + values
 * joined by underscores, with no per-caller suffix, so they differ from ServerCacheProc keys built
 * from the same parts. WeChatGetNavigation only reads, so the entry must have been stored under
 * the same key by AddCache beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace WeChatProc
{
    public class WeChatWebCache
    {
        /* APP获取官网导航服务 */
        public bool WeChatGetNavigation(string paramJsonStr, out string resultJsonStr, out string msg)
        {
            bool isSuccess = false;
            msg = string.Empty;
            resultJsonStr = string.Empty;

            //判断参数是否为空
            if (string.IsNullOrEmpty(paramJsonStr))
            {
                return isSuccess;
            }

            try
            {
                //请求参数
                Cache_AppHtml5Interface<Param_WeChatGetNavDetail> paramObj = Newtonsoft.Json.JsonConvert.DeserializeObject<Cache_AppHtml5Interface<Param_WeChatGetNavDetail>>(paramJsonStr);
                // A missing data object counts as home type 0. Example: publicid 5 and homeType 2
                // read the key BLL_WeChatGetNavigation_5_2.
                string sHomeType = paramObj.data == null? "0": paramObj.data.homeType.ToString();
                resultJsonStr = GetCache<string>("WeChatGetNavigation", paramObj.publicid.ToString(), sHomeType);
                // Success means a cached string was found; on a miss resultJsonStr is null, false
                // is returned and nothing is loaded.
                isSuccess = resultJsonStr != null;
            }
            catch (Exception ex)
            {
                isSuccess = false;
                // Malformed JSON or a null result from parsing ends here, with false returned and
                // msg left empty.
                CommonFunction.BfLog.Error("WeChatWebCache-WeChatGetNavigation_Exception", ex);
            }

            return isSuccess;
        }

        protected void AddCache(string key, int? timeout, object obj, params string[] values)
        {
            if (obj == null)
                return;

            string cacheKey = "BLL_" + key + "_" + String.Join("_", values);
            if (HttpRuntime.Cache[cacheKey] != null)
            {
                HttpRuntime.Cache.Remove(cacheKey);
            }

            // A null timeout means 10 minutes; here 0 is not special and sets the expiry to the
            // current time.
            double time = timeout.HasValue ? timeout.Value : 10;
            HttpRuntime.Cache.Add(cacheKey, obj, null, DateTime.Now.AddMinutes(time), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.High, null);
        }

        /// <summary>
        /// T是KEY对应的缓存值类型
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        protected T GetCache<T>(string key, params string[] values) where T : class
        {
            string cacheKey = "BLL_" + key + "_" + String.Join("_", values);
            return HttpRuntime.Cache[cacheKey] as T;
        }
    }
}
