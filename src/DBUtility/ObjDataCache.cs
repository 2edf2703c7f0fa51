using System;
using System.Web ;
using System.Reflection ;
using System.Web.Caching; 

namespace DBUtility
{
    /// <summary>
    /// ObjDataCache 的摘要说明。
    /// 对数据进行缓存的类库管理
    /// </summary>
    internal class ObjDataCache
	{
			
		/// <summary>
		/// 从缓存中返回数据
		/// </summary>
		/// <param name="CacheKey"></param>
		/// <returns></returns>
		public static object GetCache(string CacheKey)
		{
			// Returns null both for a key that was never set and for an entry that has expired or
			// been evicted.
			Cache objCache   =   HttpRuntime.Cache;
			return   objCache[CacheKey];
		}


		/// <summary>
		/// 把数据插入到缓存中
		/// </summary>
		/// <param name="CacheKey"></param>
		/// <param name="objObject"></param>
		public static void SetCache(string CacheKey, object objObject) 
		{ 
			System.Web.Caching.Cache objCache = HttpRuntime.Cache;
			// Replaces any entry with the same key. With no expiry given, the entry stays until it
			// is removed or evicted under memory pressure.
			objCache.Insert(CacheKey, objObject); 
		}        


		/// <summary>
		/// 把数据插入到缓存中
		/// </summary>
		/// <param name="CacheKey"></param>
		/// <param name="objObject"></param>
		/// <param name="absoluteExpiration"></param>
		/// <param name="slidingExpiration"></param>
		public static void SetCache(string CacheKey, object objObject,DateTime absoluteExpiration,TimeSpan slidingExpiration) 
		{ 
			System.Web.Caching.Cache objCache = HttpRuntime.Cache;
			// Only one of the two expirations may be active. Pass Cache.NoAbsoluteExpiration or
			// Cache.NoSlidingExpiration for the other.
			objCache.Insert(CacheKey, objObject,null,absoluteExpiration,slidingExpiration); 
		}      
        /// <summary>
        /// 创建对象实体
        /// </summary>
        /// <param name="path">绝对路径</param>
        /// <param name="CacheKey">类库类名称 （完全名)</param>
        /// <returns></returns>
        private static object CreateObject(string path, string CacheKey)
        {
            
            //创建对象的实体类
            object returnObject = ObjDataCache.GetCache(CacheKey);
            // The cache key is only the type name, so on a hit path is ignored and every caller
            // shares the same instance.
            if (returnObject == null)
            {
                try
                {
                    //加载程序集
                    var dll = Assembly.Load(path);
                    // CreateInstance returns null when the assembly has no type with this name.
                    returnObject = dll.CreateInstance(CacheKey);
                    ObjDataCache.SetCache(CacheKey, returnObject);
                    
                }
                catch
                {
                    throw;
                }
            }
            return returnObject;
        }

        

	}
}
