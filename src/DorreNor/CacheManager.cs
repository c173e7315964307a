/*
 * Wraps the ASP.NET HttpRuntime cache with get, set and remove calls. Each call locks one shared
 * static object and swallows any exception, so a failure shows up only as null or false.
 */
using System;
using System.Web;
using System.Web.Caching;

namespace DorreNor
{
    /// <summary>
    /// Serves only as the lock target, and its date is not read here.
    /// </summary>
    class CacheSynchronizer
    {
        private DateTime myInstanceDate;
        public CacheSynchronizer()
        {
            myInstanceDate = DateTime.Now;
        }
    }
    
    class CacheManager
    {
        /// <summary>
        /// Static and readonly, so every thread locks the same instance.
        /// </summary>
        private static readonly CacheSynchronizer myCacheSynchronizer = new CacheSynchronizer();

        public static object GetObject(string pKey)
        {
            object _blObj = null;
            lock (myCacheSynchronizer)
            {
                try
                {
                    // Gives null for a missing key and for any exception.
                    _blObj = HttpRuntime.Cache[pKey];
                }
                catch
                {
                }
            }
            return _blObj;
        }

        public static bool SetObjet(string pKey, object pValue)
        {
            bool _blRes = false;
            lock (myCacheSynchronizer)
            {
                try
                {
                    // The one-hour expiration is sliding, so each read restarts it. Insert
                    // replaces any entry that has the same key.
                    HttpRuntime.Cache.Insert(pKey, pValue, null, Cache.NoAbsoluteExpiration, TimeSpan.FromHours(1));
                    _blRes = true;
                }
                catch
                {
                }
            }
            // True only when Insert did not throw.
            return _blRes;
        }

        public static void Remove(string pKey)
        {
            lock (myCacheSynchronizer)
            {
                try
                {
                    HttpRuntime.Cache.Remove(pKey);
                }
                catch
                {
                }
            }
        }
    }

}
