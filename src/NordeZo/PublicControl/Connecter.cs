/*
 * Supplies SQL Server connections built from the DordaRiaDataBase connection string, read once
 * from configuration. GetConnection keeps one cached connection per thread, CreateConnection
 * always returns a new one, and GetSeaConnection lazily builds a single connection shared by all
 * threads; none of these methods opens the connection it returns.
 */
using System.Data;
using System.Configuration ;
using System.Data.SqlClient;
namespace NordeZo.PublicControl {
	/// <summary>
	/// 取配置文件中的数据库连接字符串连接数据库地址
	/// </summary>   
	public class Connecter
	{         
		private static string seaConnectString = "";
		/// <summary>
		/// 连接字符串
		/// </summary>
        public static string connectString = ConfigurationManager.ConnectionStrings["DordaRiaDataBase"].ConnectionString;

		/// <summary>
		/// ThreadStatic gives each thread its own cached connection, so threads never share the
		/// instance GetConnection returns from the cache.
		/// </summary>
		[System.ThreadStatic]
		private static SqlConnection conn = null;
		/// <summary>
		/// Not thread-static, unlike conn, so every thread receives the same instance.
		/// </summary>
		private static SqlConnection seaConn = null;
		public static SqlConnection GetConnection()
		{
            if (conn == null)
            {
                conn = new SqlConnection(connectString);
            }
            else
            {
                // A cached connection that is open or busy is not handed out again; the caller
                // gets a fresh, uncached connection and owns its lifetime.
                if (conn.State != ConnectionState.Closed)
                {
                    return new SqlConnection(connectString);
                }
                // Restores the connection string on a closed cached connection if it was cleared,
                // as SqlConnection does when disposed, so the cached object can be reopened.
                if (conn.ConnectionString == "")
                {
                    conn.ConnectionString = connectString;
                }
            }
			return conn;
		}
		/// <summary>
		/// 获得海运连接
		/// </summary>
		/// <returns></returns>
		public static SqlConnection GetSeaConnection()
		{
			if(seaConn == null)
			{
				seaConn = new SqlConnection(seaConnectString);
			}
			return seaConn;
		}
		/// <summary>
		/// 建立连接
		/// </summary>
		/// <returns></returns>
		public static SqlConnection CreateConnection()
		{
			return new SqlConnection(connectString);
		}

        /// <summary>
        /// 建立连接
        /// </summary>
        /// <returns></returns>
        public static SqlConnection CreateConnection(string mConnectString)
        {
            return new SqlConnection(mConnectString);
        }

        /// <summary>
        /// 获取连接字符串
        /// </summary>
        /// <returns></returns>
		public static string GetConnectString()
		{
			return connectString;
		}
	}
}
