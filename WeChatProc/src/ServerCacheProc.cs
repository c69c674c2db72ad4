/*
 * Stores and reads objects in the process-wide ASP.NET HttpRuntime.Cache under keys built from a
 * base key, the underscore-joined values and a suffix from CommonFunction.getMAuthid(). AddCache
 * replaces any existing entry and sets an absolute expiry, and GetCache rebuilds the same key and
 * casts what it finds. Both methods catch their exceptions and log them through
 * CommonFunction.BfLog instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace WeChatProc
{
    public class ServerCacheProc
    {
        /// <summary>
        /// 增加cache
        /// </summary>
        /// <param name="key">cache键</param>
        /// <param name="timeout">保存时间(以分钟为单位)，值为0将不会过期。</param>
        /// <param name="obj">值</param>
        /// <param name="values">参数列表,非必填</param>
        public static void AddCache(string key, int? timeout, object obj, params string[] values)
        {
            string sCacheKey = string.Empty;
            try
            { 
                if (obj == null) return;
            
                // Example: key "Nav" with values "12","0" gives "Nav_12_0" followed by the
                // getMAuthid() suffix; with no values it gives "Nav_" plus the suffix.
                sCacheKey = key + "_" + string.Join("_", values) + CommonFunction.getMAuthid() ;

                // Cache.Add does not overwrite an entry that already exists, so the old one is
                // removed first.
                if (HttpRuntime.Cache[sCacheKey] != null)
                {
                    HttpRuntime.Cache.Remove(sCacheKey);
                }
                // A null timeout means 10 minutes; 0 selects NoAbsoluteExpiration below.
                double time = timeout.HasValue ? timeout.Value : 10;
                HttpRuntime.Cache.Add(sCacheKey, obj, null, time == 0 ? System.Web.Caching.Cache.NoAbsoluteExpiration : DateTime.Now.AddMinutes(time)
                    , System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.High, null);
            }
            catch (Exception ex)
            {
                CommonFunction.BfLog.Error("CacheManager", "AddCache",sCacheKey, obj, ex.ToString());
            }
        }

        /// <summary>
        /// 获取缓存数据
        /// </summary>
        /// <typeparam name="T">value类型</typeparam>
        /// <param name="key">键</param>
        /// <param name="values">参数列表，非必填</param>
        /// <returns></returns>
        public static T GetCache<T>(string key, params string[] values) where T : class
        {
            T objVal = null;
            string sCacheKey = string.Empty;
            try
            {
                sCacheKey = key + "_" + string.Join("_", values) + CommonFunction.getMAuthid();
                // A missing entry and a value of another type both give null.
                objVal = HttpRuntime.Cache[sCacheKey] as T;
            }
            catch (Exception ex )
            {
                objVal = null;
                CommonFunction.BfLog.Error("CacheManager", "GetCache", sCacheKey,  ex.ToString());
            }
            return objVal;
        }
    }
}
