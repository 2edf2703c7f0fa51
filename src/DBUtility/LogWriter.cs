/*
 * Writes one operation-log row by running the P_sysOperateLog_ADD stored procedure, either on a
 * connection it opens and closes itself or inside a caller's transaction. Both public overloads
 * fill the same parameters through BuildOprationLogCommand, return false when the procedure
 * reports fewer than one affected row, and pass any exception back to the caller instead of
 * swallowing it.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace DBUtility
{
    /// <summary>
    /// 操作日志
    /// </summary>
    public class LogWriter
    {
        public static bool OprationLogWrite(string oprationLog, string UserName, string OprationCompany, string SysUseCompany)
        {
            SqlCommand myCmd = new SqlCommand();
            SqlConnection conn = new SqlConnection(SQLHelper.SQLConnectionString);
            // Opened before the try block, so a failed Open throws straight to the caller; once
            // open, the finally block closes it on every path, including the early false return.
            conn.Open();
            try
            {
                myCmd.Connection = conn;
                BuildOprationLogCommand(myCmd, oprationLog, UserName, OprationCompany, SysUseCompany);
                int result = myCmd.ExecuteNonQuery();
                // ExecuteNonQuery returns -1 when the procedure suppresses row counts, so such a
                // procedure is reported here as a failed write.
                if (result < 1)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                //日志记录失败，抛异常
                throw e;
            }
            finally
            {
                conn.Close();
            }
            return true;
        }

        public static bool OprationLogWrite(string oprationLog, string UserName, string OprationCompany, string SysUseCompany, SqlTransaction trans)
        {
            SqlCommand myCmd = new SqlCommand();
            try
            {
                // Borrows the transaction's connection and enlists the command in it; the
                // connection is neither opened nor closed here, so the caller must pass a live
                // transaction on an open connection and decides whether the log row is committed.
                myCmd.Connection = trans.Connection;
                myCmd.Transaction = trans;
                BuildOprationLogCommand(myCmd, oprationLog, UserName, OprationCompany, SysUseCompany);
                int result = myCmd.ExecuteNonQuery();
                if (result < 1)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                //日志记录失败，抛异常
                throw e;
            }
            return true;
        }

        private static void BuildOprationLogCommand(SqlCommand cmd, string oprationLog, string UserName, string OprationCompany, string SysUseCompany)
        {
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "P_sysOperateLog_ADD";
            cmd.Parameters.Add(new SqlParameter("@Log_Content", oprationLog));
            cmd.Parameters.Add(new SqlParameter("@Operate_User", UserName));
            // The log time comes from the application server's clock at the moment the command is
            // built, not from the database.
            cmd.Parameters.Add(new SqlParameter("@Operate_Date", DateTime.Now));
            cmd.Parameters.Add(new SqlParameter("@Operation_Company_Code", OprationCompany));
            cmd.Parameters.Add(new SqlParameter("@Sys_Company_Code", SysUseCompany));
        }
    }
}
