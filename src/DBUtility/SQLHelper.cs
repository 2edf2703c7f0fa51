/*
 * Runs SQL Server reads and writes through one SqlConnection per instance, opening it on demand
 * and usually closing it again before each method returns. The autonomy flag set by the
 * constructors decides who owns the connection and transaction: an autonomous instance builds its
 * own connection from the configured string, and DBAdapterUpdate begins and commits its own
 * transaction. A non-autonomous instance uses the caller's connection and transaction as given.
 * Row-update events from the internal adapter are passed on to subscribers of this class. The
 * pagination methods first count the matching rows, then fetch one page through a stored procedure
 * or a ROW_NUMBER query, and report the total alongside the page.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Data.SqlClient;
using System.Collections.Generic;

using Services.PUBLIC;

namespace DBUtility
{
    public enum SqlCommandOptEnum { InsertOpt, UpdateOpt, DeleteOpt }

    /// <summary>
    /// Chooses what sqlDbAdapater_RowUpdated does with a failed row: Continue marks the row and
    /// lets the batch go on, while RollBack leaves the error in place so the adapter throws.
    /// </summary>
    internal enum ConflictModel { Continue, RollBack }

    /// <summary>
    /// SQLHelper 数据访问基础类(基于SQL Server数据库) 
    /// </summary>
    public sealed class SQLHelper
    {

        //Database connection strings
        public static string SQLConnectionString = ConfigurationManager.ConnectionStrings["DordaRiaDataBase"].ConnectionString;

        /// <summary>
        /// Raised from sqlDbAdapater_RowUpdating before each row is sent, with this SQLHelper as
        /// the sender rather than the adapter.
        /// </summary>
        public event SqlRowUpdatingEventHandler RowUpdating;
        /// <summary>
        /// Raised after each row is sent, once sqlDbAdapater_RowUpdated has already applied the
        /// conflict handling, so subscribers see the adjusted Status.
        /// </summary>
        public event SqlRowUpdatedEventHandler RowUpdated;
        /// <summary>
        /// The one connection shared by every instance method; most methods open it if it is not
        /// open and close it in their success, error or finally path.
        /// </summary>
        private SqlConnection sqlConn = null;
        /// <summary>
        /// Set when any row reports an error during an update; DBAdapterUpdate resets it at its
        /// start and returns its negation.
        /// </summary>
        private bool mHasException = false;
        /// <summary>
        /// Either the caller's transaction from the non-autonomous constructor or the one
        /// DBAdapterUpdate begins; ExecuteNonQueryWithTrans enlists commands in it as-is.
        /// </summary>
        private SqlTransaction mTran = null;
        /// <summary>
        /// True means this instance owns its connection and transaction; only DBAdapterUpdate reads
        /// it, to decide whether to open, commit, roll back and close.
        /// </summary>
        protected bool mIsAutonomy = true;
        /// <summary>
        /// Starts as RollBack, so by default a failed row leaves the adapter to throw and the whole
        /// batch is undone.
        /// </summary>
        private ConflictModel mConflictModel = ConflictModel.RollBack;


        // 构造函数
        public SQLHelper()
        {
            // Each instance gets its own unopened connection; opening is left to the individual
            // methods.
            if (sqlConn == null)
                sqlConn = new SqlConnection(SQLConnectionString);
            mTran = null;

        }

        // 构造函数
        public SQLHelper(bool _IsAutonomy, SqlTransaction _tran, SqlConnection _conn)
        {
            // The caller's transaction and connection are stored first and then discarded below
            // when autonomous, so they only take effect when _IsAutonomy is false.
            mTran = _tran;
            mIsAutonomy = _IsAutonomy;
            sqlConn = _conn;
            if (mIsAutonomy)
            {
                sqlConn = new SqlConnection(SQLConnectionString);
                mTran = null;
            }
        }

        /// <summary>
        /// Creates the connection lazily if none exists and hands back the same object the methods
        /// use, so a caller can work on the instance's connection directly.
        /// </summary>
        public SqlConnection GetSqlConnection()
        {
            if (sqlConn == null)
            {
                sqlConn = new SqlConnection(SQLConnectionString);
            }
            return sqlConn;
        }

        /// <summary>
        /// 依据SqlCommand对象生成的DataSet
        /// </summary>
        /// <param name="updataTable">数据表</param>
        /// <param name="commandInsert">插入命令对象</param>
        /// <param name="commandUpdate">更新命令对象</param>
        /// <param name="commandDelete">删除命令</param>
        /// <returns>成功返回true,否则返回false</returns>
        public bool DBAdapterUpdate(DataTable updataTable, SqlCommand commandInsert, SqlCommand commandUpdate, SqlCommand commandDelete)
        {
            if (updataTable == null)
            {
                throw new ArgumentNullException("数据不能为空");
            }
            // At least one command is required; a row whose state needs a command that was not
            // supplied makes the adapter throw during Update.
            if (commandInsert == null && commandUpdate == null && commandDelete == null)
            {
                throw new ArgumentNullException("数据库对象不能为空");
            }

            // Reset here because the RowUpdated handler only ever sets it, and the same instance
            // may run several updates.
            mHasException = false;
            SqlDataAdapter sqlDbAdapater = new SqlDataAdapter();
            // Routing the adapter's events through this class applies the conflict handling and
            // lets this class's subscribers see every row.
            sqlDbAdapater.RowUpdating += new SqlRowUpdatingEventHandler(sqlDbAdapater_RowUpdating);
            sqlDbAdapater.RowUpdated += new SqlRowUpdatedEventHandler(sqlDbAdapater_RowUpdated);
            try
            {
                //如果是独立的事务适配器
                if (mIsAutonomy)
                {
                    if (sqlConn != null && sqlConn.State != ConnectionState.Open)
                    {
                        sqlConn.Open();
                    }
                    // The using block disposes the transaction when it exits; if Update throws,
                    // disposal rolls it back before the catch runs, which leaves mTran.Connection
                    // null so the catch skips a second Rollback.
                    mTran = sqlConn.BeginTransaction();
                    using (SqlTransaction tmptran = mTran)
                    {

                        // Each supplied command is bound to this connection and transaction,
                        // because SQL Server refuses a command on a connection with a pending
                        // local transaction unless the command is enlisted in it.
                        if (commandInsert != null)
                        {
                            sqlDbAdapater.InsertCommand = commandInsert;
                            sqlDbAdapater.InsertCommand.Connection = sqlConn;
                            sqlDbAdapater.InsertCommand.Transaction = mTran;
                        }
                        if (commandDelete != null)
                        {
                            sqlDbAdapater.DeleteCommand = commandDelete;
                            sqlDbAdapater.DeleteCommand.Connection = sqlConn;
                            sqlDbAdapater.DeleteCommand.Transaction = mTran;
                        }
                        if (commandUpdate != null)
                        {
                            sqlDbAdapater.UpdateCommand = commandUpdate;
                            sqlDbAdapater.UpdateCommand.Connection = sqlConn;
                            sqlDbAdapater.UpdateCommand.Transaction = mTran;
                        }

                        // Update sends each added, modified or deleted row through the matching
                        // command and raises the row events for each one.
                        sqlDbAdapater.Update(updataTable);
                        // Commit is reached only when Update returned, meaning every row either
                        // succeeded or was switched to Continue by the conflict handler.
                        mTran.Commit();
                        //清除缓存
                        if (sqlDbAdapater.UpdateCommand != null) sqlDbAdapater.UpdateCommand.Parameters.Clear();
                        if (sqlDbAdapater.InsertCommand != null) sqlDbAdapater.InsertCommand.Parameters.Clear();
                        if (sqlDbAdapater.DeleteCommand != null) sqlDbAdapater.DeleteCommand.Parameters.Clear();

                    }
                }
                else
                {
                    // Non-autonomous path: the caller's connection and transaction are used
                    // without opening, committing or closing, so the connection must already be
                    // open and the caller decides the outcome.
                    if (commandInsert != null)
                    {
                        sqlDbAdapater.InsertCommand = commandInsert;
                        sqlDbAdapater.InsertCommand.Connection = sqlConn;
                        sqlDbAdapater.InsertCommand.Transaction = mTran;
                    }
                    if (commandDelete != null)
                    {
                        sqlDbAdapater.DeleteCommand = commandDelete;
                        sqlDbAdapater.DeleteCommand.Connection = sqlConn;
                        sqlDbAdapater.DeleteCommand.Transaction = mTran;
                    }
                    if (commandUpdate != null)
                    {
                        sqlDbAdapater.UpdateCommand = commandUpdate;
                        sqlDbAdapater.UpdateCommand.Connection = sqlConn;
                        sqlDbAdapater.UpdateCommand.Transaction = mTran;
                    }

                    sqlDbAdapater.Update(updataTable);
                    //清除缓存
                    if (sqlDbAdapater.UpdateCommand != null) sqlDbAdapater.UpdateCommand.Parameters.Clear();
                    if (sqlDbAdapater.InsertCommand != null) sqlDbAdapater.InsertCommand.Parameters.Clear();
                    if (sqlDbAdapater.DeleteCommand != null) sqlDbAdapater.DeleteCommand.Parameters.Clear();
                }

            }
            catch (Exception ex)
            {
                // Only a transaction this method began is rolled back; a caller's transaction is
                // left untouched, and the error is rethrown as a plain Exception carrying only the
                // message.
                if (mIsAutonomy && mTran != null && mTran.Connection != null)
                {
                    mTran.Rollback();
                }
                throw new Exception(ex.Message);
            }
            finally
            {
                // A caller-owned connection stays open; only the instance's own connection is
                // closed here.
                if (mIsAutonomy)
                {
                    if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                    {
                        sqlConn.Close();
                    }
                }
            }
            // In RollBack mode a row error makes Update throw, so false can only come back when
            // Continue mode absorbed at least one failed row.
            return !mHasException;
        }


        /// <summary>
        /// 在数据适配器适配数据前发生
        /// </summary>
        /// <param name="sender">数据适配器</param>
        /// <param name="e">事件参数</param>
        public void sqlDbAdapater_RowUpdating(object sender, SqlRowUpdatingEventArgs e)
        {
            // Passes the adapter's arguments on unchanged, so a subscriber can still alter Status
            // to skip a row.
            if (RowUpdating != null)
            {
                RowUpdating(this, e);
            }
        }

        /// <summary>
        /// 在数据适配器适配数据后发生
        /// </summary>
        /// <param name="sender">数据适配器</param>
        /// <param name="e">事件参数</param>
        public void sqlDbAdapater_RowUpdated(object sender, SqlRowUpdatedEventArgs e)
        {
            // In Continue mode the failed row is skipped and the batch goes on, and the error text
            // is kept in the row's RowError so the caller can find failed rows through HasErrors;
            // in RollBack mode Status is left alone and the adapter throws.
            if (e.Status == UpdateStatus.ErrorsOccurred)
            {
                mHasException = true;
                if (mConflictModel == ConflictModel.Continue)
                {
                    e.Status = UpdateStatus.Continue;
                    e.Row.RowError = e.Errors.Message;
                }
            }
            if (RowUpdated != null)
            {
                RowUpdated(this, e);
            }
        }
        #region ExecuteNonQuery命令
        /// <summary>
        /// Calls the text a stored procedure name when it is one whitespace-separated word:
        /// "GetUsers" gives StoredProcedure, while "SELECT * FROM T" splits into 4 words and gives
        /// Text.
        /// </summary>
        private void PrepareCommand(SqlCommand sqlCmd, SqlConnection sqlCon, string cmdText, params SqlParameter[] commandParameters)
        {
            sqlCmd.CommandType = cmdText.Trim().Split().Length > 1 ? CommandType.Text : CommandType.StoredProcedure;
            sqlCmd.CommandText = cmdText;
            // A null parameter array is allowed and adds nothing.
            if (commandParameters != null)
            {
                foreach (SqlParameter parm in commandParameters)
                {
                    sqlCmd.Parameters.Add(parm);
                }
            }
            // The connection is only assigned here; the callers open it.
            sqlCmd.Connection = sqlCon;
        }
        #endregion
        /// <summary>
        /// 准备SqlDataAdapter映射
        /// </summary>
        /// <param name="sqlAdp">SqlDataAdapter命令</param>
        /// <param name="tableNames">数据映射表</param>
        private void PrepareAdapterTableMapping(SqlDataAdapter sqlAdp, string[] tableNames)
        {
            // The adapter names result sets Table, Table1, Table2 and so on; for tableNames
            // {"A","B","C"} the loop maps Table to A, then Table1 to B, then Table2 to C.
            if (tableNames != null && tableNames.Length > 0)
            {
                string sourceTable = "Table";
                for (int i = 0; i < tableNames.Length; i++)
                {
                    // A null or empty name throws, and any mappings already added for earlier
                    // names stay on the adapter.
                    if ((null == tableNames[i]) || (0 == tableNames[i].Length))
                        throw new ArgumentException("The tableNames parameter must contain a list of tables, a value was provided as null or empty string.",
                            "tableNames");
                    sqlAdp.TableMappings.Add(sourceTable, tableNames[i]);
                    sourceTable = "Table" + (i + 1).ToString();
                }
            }
        }

        /// <summary>
        /// 依据SqlCommand对象生成的DataSet
        /// </summary>
        /// <param name="selectCommand">查询命令</param>
        /// <param name="tableNames">数据表</param>
        /// <returns>DataSet</returns>
        public DataSet SelectDataSet(SqlCommand selectCommand, string[] tableNames)
        {
            SqlDataAdapter sqlDbAdapater = new SqlDataAdapter();
            try
            {
                DataSet dataSet = new DataSet();
                // Allows the query up to 300 seconds.
                selectCommand.CommandTimeout = 300;
                // A command that already has a connection keeps it; otherwise the instance
                // connection is opened and attached.
                if (selectCommand.Connection == null)
                {
                    if (sqlConn != null && sqlConn.State != ConnectionState.Open)
                        sqlConn.Open();
                    selectCommand.Connection = sqlConn;
                }

                sqlDbAdapater.SelectCommand = selectCommand;
                // tableNames must not be null; the mapping follows the same Table, Table1, Table2
                // pattern as PrepareAdapterTableMapping.
                for (int i = 0; i < tableNames.Length; i++)
                {
                    if (i == 0)
                    {
                        sqlDbAdapater.TableMappings.Add("Table", tableNames[i]);
                    }
                    else
                    {
                        sqlDbAdapater.TableMappings.Add("Table" + i.ToString(), tableNames[i]);
                    }
                }
                // Opens the command's connection as well, which covers a caller-supplied
                // connection that was still closed.
                if (sqlDbAdapater.SelectCommand.Connection.State != ConnectionState.Open)
                {
                    sqlDbAdapater.SelectCommand.Connection.Open();
                }

                sqlDbAdapater.Fill(dataSet);

                return dataSet;
            }
            finally
            {
                // Closes whichever connection the command used, including one the caller supplied.
                if (sqlDbAdapater.SelectCommand.Connection != null)
                {
                    sqlDbAdapater.SelectCommand.Connection.Close();
                }
            }
        }
        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="parameter">条件对象</param>
        /// <returns></returns>
        public DataSet SelectDataSet(SelectPaginationParameter parameter)
        {
            // Without pagination the whole filtered set is read; otherwise one page is read and
            // the total is attached.
            if (parameter.IsNotPagination)
            {
                return SelectData(parameter);
            }
            else
            {
                return SelectPagination(parameter);
            }
        }


        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="parameter">条件对象</param>
        /// <returns></returns>
        public static DataSet SelectData(SelectPaginationParameter parameter)
        {
            SqlConnection sqlCon = null;
            SqlDataAdapter adp = null;
            DataSet dset = null;
            try
            {
                // Normalizes the filter to start with AND: "where Age>3" becomes " Age>3" after
                // the keyword is removed, and since " Age" is not "AND " it ends up as "AND
                // Age>3".
                string sql = parameter.StrSqlSelectCondition == null ? "" : parameter.StrSqlSelectCondition.Trim();
                 if (sql != "")
                 {
                     if (sql.Length >= 5 && sql.Substring(0, 5).ToUpper() == "WHERE")
                     {
                         sql = sql.Substring(5);
                     }
                     if (sql.Length < 4 || (sql.Substring(0, 4).ToUpper() != "AND " && sql.Substring(0, 4).ToUpper() != "AND("))
                     {
                         sql = "AND " + sql;
                     }
                 }  
                 // The fixed "1=1" gives the AND-prefixed filter something to attach to, and an
                 // empty filter leaves the statement valid.
                 sql = "SELECT " + parameter.StrSelectField + " FROM "  + parameter.StrTableName + " Where 1=1 " + sql;
                // Ordering is appended only when an order field is given.
                if (parameter.StrOrderField != null)
                {
                    sql = sql + " ORDER BY " + parameter.StrOrderField;
                }

                // Uses a fresh connection rather than an instance one, which lets this method be
                // static; Fill opens a closed connection itself and closes it again afterwards.
                sqlCon = new SqlConnection(SQLConnectionString);
                adp = new SqlDataAdapter(sql, sqlCon);
                // The result table is named StrDsTablename when set, otherwise StrTableName.
                if (parameter.StrDsTablename == null)
                {
                    adp.TableMappings.Add("Table", parameter.StrTableName);
                }
                else
                {
                    adp.TableMappings.Add("Table", parameter.StrDsTablename);
                }
                dset = new DataSet();
                adp.Fill(dset);
                return dset;
            }
            finally
            {
                if (sqlCon != null)
                {
                    sqlCon.Close();
                }
            }
        }

        /// <summary>
        /// 依据SQL语句生成DataSet
        /// </summary>
        /// <param name="cmdText">SQL语句或存储过程</param>
        /// <param name="tableNames">table名集合</param>
        /// <param name="commandParameters">参数集合</param>
        /// <returns>DataSet</returns>
        public DataSet ExecuteDataSet(string cmdText, string[] tableNames, params SqlParameter[] commandParameters)
        {
            try
            {
                SqlCommand selectCommand = new SqlCommand();
                // The command type is decided by PrepareCommand from the word count of cmdText.
                this.PrepareCommand(selectCommand, sqlConn, cmdText, commandParameters);
                DataSet dataSet = new DataSet();
                SqlDataAdapter sqlDbAdapater = new SqlDataAdapter();
                try
                {
                    this.PrepareAdapterTableMapping(sqlDbAdapater, tableNames);
                    sqlDbAdapater.SelectCommand = selectCommand;
                    // The connection is opened before Fill and closed right after, so it is closed
                    // when the DataSet is returned.
                    if (sqlConn != null && sqlConn.State != ConnectionState.Open)
                        sqlConn.Open();
                    sqlDbAdapater.Fill(dataSet);
                    if (sqlConn != null && sqlConn.State != ConnectionState.Closed)
                    {
                        sqlConn.Close();
                    }
                    return dataSet;
                }
                finally
                {
                    if (sqlDbAdapater != null)
                        sqlDbAdapater.Dispose();
                }

               
            }
            catch (System.Exception ex)
            {
                // On any failure the connection is closed before the exception is rethrown.
                if (sqlConn != null && sqlConn.State != ConnectionState.Closed)
                {
                    sqlConn.Close();
                }
                throw ex;
            }
        }


        /// <summary>
        /// 依据SQL语句生成DataSet
        /// </summary>
        /// <param name="cmdSqlQuerySentence">查询命令</param>
        /// <param name="tableNames">数据源所有映射表名</param>
        /// <returns>DataSet</returns>
        public DataSet ExecuteDataSet(string[] cmdSqlQuerySentence, string[] tableNames)
        {
            // Queries and table names are paired by index, so an empty array or unequal lengths
            // return null; a null array throws instead.
            if (cmdSqlQuerySentence.Length <= 0 ||
                cmdSqlQuerySentence.Length != tableNames.Length)
            {
                return null;
            }
            SqlCommand selectCommand = new SqlCommand();
            selectCommand.CommandType = CommandType.Text;
            selectCommand.Connection = sqlConn;
            DataSet dataSet = new DataSet();
            SqlDataAdapter sqlDbAdapater = new SqlDataAdapter();
            try
            {
                sqlDbAdapater.SelectCommand = selectCommand;
                try
                {
                    if (sqlConn != null && sqlConn.State != ConnectionState.Open)
                        sqlConn.Open();
                    // One command is reused and only its text changes; each result goes into the
                    // table named at the same index, and a repeated name adds the later rows to
                    // the earlier table.
                    for (int i = 0; i < cmdSqlQuerySentence.Length; i++)
                    {
                        selectCommand.CommandText = cmdSqlQuerySentence[i];
                        sqlDbAdapater.Fill(dataSet, tableNames[i]);
                    }
                    if (sqlConn != null && sqlConn.State != ConnectionState.Closed)
                    {
                        sqlConn.Close();
                    }

                }
                catch (Exception ex)
                {
                    if (sqlConn != null && sqlConn.State != ConnectionState.Closed)
                    {
                        sqlConn.Close();
                    }
                    // The original exception is rethrown as a plain Exception with only its
                    // message.
                    throw new Exception(ex.Message);
                }
            }
            finally
            {
                if (sqlDbAdapater != null)
                    sqlDbAdapater.Dispose();
            }
            return dataSet;
        }


        /// <summary>
        /// 依据SQL语句生成DataSet
        /// </summary>
        /// <param name="cmdSqlQuerySentence">查询命令</param>
        /// <param name="tableName">数据映射表</param>
        /// <returns>DataSet</returns>
        public DataSet ExecuteDataSet(string cmdSqlQuerySentence, string tableName)
        {
            // An empty query or table name returns null, while null strings throw;
            // SelectPagination_By_Sql relies on this overload to fetch its page.
            if (cmdSqlQuerySentence.Length <= 0 || tableName.Length <= 0)
            {
                return null;
            }
            SqlCommand selectCommand = new SqlCommand();
            selectCommand.CommandType = CommandType.Text;
            selectCommand.CommandText = cmdSqlQuerySentence;
            selectCommand.Connection = sqlConn;
            DataSet dataSet = new DataSet();
            SqlDataAdapter sqlDbAdapater = new SqlDataAdapter();
            try
            {
                sqlDbAdapater.SelectCommand = selectCommand;
                try
                {
                    if (sqlConn != null && sqlConn.State != ConnectionState.Open)
                    {
                        sqlConn.Open();
                    }
                    sqlDbAdapater.Fill(dataSet, tableName);

                    if (sqlConn != null && sqlConn.State != ConnectionState.Closed)
                    {
                        sqlConn.Close();
                    }
                }
                catch (Exception ex)
                {
                    if (sqlConn != null && sqlConn.State != ConnectionState.Closed)
                    {
                        sqlConn.Close();
                    }
                    throw new Exception(ex.Message);
                }
            }
            finally
            {
                if (sqlDbAdapater != null)
                    sqlDbAdapater.Dispose();
            }
            return dataSet;
        }

        //执行sqlcommand
        public int ExecuteNonQuery(SqlCommand sqlCmd)
        {
            // -1 is returned when the statement reports no row count, for example under SET
            // NOCOUNT ON.
            int rowCount = 0; //语句执行后影响的行数
            if (sqlConn != null && sqlConn.State != ConnectionState.Open)
            {
                sqlConn.Open();
            }
            // Each call runs in its own short transaction on the instance connection, whether or
            // not mTran is set.
            using (SqlTransaction tmptran = sqlConn.BeginTransaction())
            {
                try
                {
                    sqlCmd.Connection = sqlConn;
                    sqlCmd.Transaction = tmptran;
                    //执行语句
                    rowCount = sqlCmd.ExecuteNonQuery();
                    tmptran.Commit();
                    // Parameters are cleared only on success, so a failed command keeps its
                    // parameters for the caller.
                    sqlCmd.Parameters.Clear();
                }
                catch (Exception ex)
                {
                    tmptran.Rollback();
                    throw new Exception(ex.Message);
                }
                finally
                {
                    // The connection is closed inside the using block, before the transaction is
                    // disposed.
                    if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                    {
                        sqlConn.Close();
                    }
                }
            }
            return rowCount;
        }


        /// <summary>
        /// 依据事务执行SqlCommand
        /// </summary>
        /// <param name="sqlCmd">SqlCommand</param>
        /// <returns>成功返回true,否则返回false</returns>
        public bool ExecuteNonQueryWithTrans(SqlCommand sqlCmd)
        {
            // Nothing is opened or committed here: sqlConn must already be open, and mTran, when
            // set, must belong to it; any failure, including a closed connection, is swallowed and
            // reported as false.
            try
            {
                sqlCmd.Connection = sqlConn;
                sqlCmd.Transaction = mTran;
                sqlCmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }
        //执行sqlcommand
        public string ExecuteNonQuery(SqlCommand sqlCmd, string OutParameterName)
        {
            // Returns an empty string when no output parameter name is given.
            string NoteNumber = "";
            sqlCmd.Connection = sqlConn;
            if (sqlConn != null && sqlConn.State != ConnectionState.Open)
            {
                sqlConn.Open();
            }
            using (SqlTransaction tmptran = sqlConn.BeginTransaction())
            {
                try
                {
                    sqlCmd.Transaction = tmptran;
                    //执行语句
                    sqlCmd.ExecuteNonQuery();

                    //获取返回编号
                    if (!string.IsNullOrEmpty(OutParameterName))
                    {
                        // The output value is read before the commit; a name missing from the
                        // collection throws and rolls back, and a DBNull output gives an empty
                        // string.
                        NoteNumber = sqlCmd.Parameters[OutParameterName].Value.ToString();
                    }
                    //提交事务
                    tmptran.Commit();
                    sqlCmd.Parameters.Clear();
                }
                catch (Exception ex)
                {
                    tmptran.Rollback();
                    throw new Exception(ex.Message);
                }
                finally
                {
                    if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                    {
                        sqlConn.Close();
                    }
                }
            }
            return NoteNumber;
        }


        /// <summary>
        /// conn must be closed on entry, because it is opened and closed around the parameter
        /// lookup.
        /// </summary>
        private SqlParameter[] getParameters(SqlConnection conn, string spName, bool needsreturnvalue)
        {
            SqlCommand cmd = new SqlCommand(spName, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            conn.Open();
            // DeriveParameters asks the server for the procedure's parameter list, and the first
            // entry is its return value.
            SqlCommandBuilder.DeriveParameters(cmd);
            conn.Close();
            if (false == needsreturnvalue)
            {
                //remove the first parameter  
                cmd.Parameters.RemoveAt(0);
            }
            // The parameters are copied into an array in the order the server listed them.
            SqlParameter[] sp = new SqlParameter[cmd.Parameters.Count];
            cmd.Parameters.CopyTo(sp, 0);
            return sp;
        }


        /// <summary>
        /// 分页数据
        /// </summary>
        /// <param name="_tableName">分页表名</param>
        /// <param name="_pageSize">每页行数</param>
        /// <param name="_intPageIndex">页码(若超出实际页码则返回最大页码)</param>
        /// <param name="_orderType">排序类型(升序0/降序非0)</param>
        /// <param name="_orderField">排序字段</param>
        /// <param name="_selectField">选取字段，例:"ID,COL_ID"</param>
        /// <param name="_selectCondition">过滤条件</param>
        /// <param name="_selectType">多值处理(0:对Oracle相应即rowid/rownum，对SQLSERVER相应为:id/row_number())</param>
        /// <returns></returns>
        public DataSet SelectPagination(SelectPaginationParameter parameter)
        {
            try
            {
                SqlDataAdapter adp = new SqlDataAdapter();
                DataSet dset = new DataSet();
                SqlCommand cmd = new SqlCommand();

                string sql = parameter.StrSqlSelectCondition == null ? "" : parameter.StrSqlSelectCondition.Trim();
                if (sql != "")
                {
                    if (sql.Length >= 5 && sql.Substring(0, 5).ToUpper() == "WHERE")
                    {
                        sql = sql.Substring(5);
                    }
                    if (sql.Length < 4 || (sql.Substring(0, 4).ToUpper() != "AND " && sql.Substring(0, 4).ToUpper() != "AND("))
                    {
                        sql = "AND " + sql;
                    }
                }  
                // The table name is checked only after the filter has been normalized the same way
                // as in SelectData.
                if (parameter.StrTableName == null)
                {
                    throw new Exception("表名不能为空");
                }
                // The first query counts the matching rows on the open instance connection; the
                // page query later reuses this command and connection.
                cmd.CommandText = "SELECT COUNT(1) FROM " + parameter.StrTableName + " WHERE 1=1 " + sql;
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 300;
                if (cmd.Connection == null)
                {
                    if (sqlConn != null && sqlConn.State != ConnectionState.Open)
                    {
                        sqlConn.Open();
                    }
                    cmd.Connection = sqlConn;
                }
                object obj = cmd.ExecuteScalar();
                if (obj != null)
                {
                    // COUNT returns an int, so the unboxing cast holds.
                    int count = (int)obj;
                    if (count > 0)
                    {
                        // A page past the end is moved to the last page, and the change is written
                        // back into the parameter: with count 45, page size 10 and page 9, 45 <=
                        // 80, DivRem gives 4 remainder 5, and the page becomes 5.
                        if (count <= (parameter.IntPageIndex - 1) * parameter.IntPageSize)
                        {
                            int remainder;
                            parameter.IntPageIndex = Math.DivRem(count, parameter.IntPageSize, out remainder);
                            parameter.IntPageIndex = remainder == 0 ? parameter.IntPageIndex : parameter.IntPageIndex + 1;
                        }

                        // The same command now calls P_SelectPagination and passes it the
                        // normalized "AND ..." filter; @SelectType is always 0.
                        cmd.CommandText = "P_SelectPagination";
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@TableName", parameter.StrTableName);
                        cmd.Parameters.AddWithValue("@PageSize", parameter.IntPageSize);
                        cmd.Parameters.AddWithValue("@PageIndex", parameter.IntPageIndex);
                        cmd.Parameters.AddWithValue("@OrderType", parameter.IntOrderType);
                        cmd.Parameters.AddWithValue("@OrderField", parameter.StrOrderField);
                        cmd.Parameters.AddWithValue("@SelectField", parameter.StrSelectField);
                        cmd.Parameters.AddWithValue("@strWhere", sql);
                        cmd.Parameters.AddWithValue("@SelectType", 0);
                        cmd.CommandTimeout = 300;
                        adp.SelectCommand = cmd;
                        // Defaulting StrDsTablename writes back into the caller's parameter
                        // object.
                        if (parameter.StrDsTablename == null)
                        {
                            parameter.StrDsTablename = parameter.StrTableName;
                        }
                        adp.TableMappings.Add("Table", parameter.StrDsTablename);
                        adp.Fill(dset);
                        // The total count travels with the page as a string in the first row's
                        // RowError and in the "SelectRowCount" extended property, and it is set
                        // only when the page has rows; setting RowError also makes that row report
                        // HasErrors.
                        if (dset.Tables[parameter.StrDsTablename].Rows.Count > 0)
                        {
                            dset.Tables[parameter.StrDsTablename].Rows[0].RowError = count.ToString();
                            dset.ExtendedProperties["SelectRowCount"] = count.ToString();
                        }
                    }
                    else
                    {
                        // With no matches an empty table without columns is added under the
                        // expected name, so callers can still index the DataSet by that name.
                        if (count == 0)
                        {
                            string tableName = parameter.StrDsTablename;
                            if (tableName == null)
                            {
                                tableName = parameter.StrTableName;
                            }
                            DataTable tableTemp = new DataTable(tableName);
                            dset.Tables.Add(tableTemp);
                            dset.AcceptChanges();
                        }
                    }
                }
                return dset;
            }
            finally
            {
                // The instance connection is closed on every exit, including the exception thrown
                // for a missing table name.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
        }

        /// <summary>
        /// 分页数据
        /// </summary>
        /// <param name="_tableName">分页表名</param>
        /// <param name="_pageSize">每页行数</param>
        /// <param name="_intPageIndex">页码(若超出实际页码则返回最大页码)</param>
        /// <param name="_orderType">排序类型(升序0/降序非0)</param>
        /// <param name="_orderField">排序字段</param>
        /// <param name="_selectField">选取字段，例:"ID,COL_ID"</param>
        /// <param name="_selectCondition">过滤条件</param>
        /// <param name="_selectType">多值处理(0:对Oracle相应即rowid/rownum，对SQLSERVER相应为:id/row_number())</param>
        /// <returns></returns>
        public DataSet SelectPagination_By_Sql(SelectPaginationParameter parameter)
        {
            try
            {
                SqlDataAdapter adp = new SqlDataAdapter();
                DataSet dset = new DataSet();
                SqlCommand cmd = new SqlCommand();

                // Unlike SelectPagination, the filter is appended exactly as given, so it must be
                // empty or start with AND; no command timeout is set here.
                cmd.CommandText = "SELECT COUNT(1) FROM " + parameter.StrTableName + " WHERE 1=1 " + parameter.StrSqlSelectCondition;
                cmd.CommandType = CommandType.Text;
                string strSqlSelect = "SELECT * FROM " + parameter.StrTableName + " WHERE 1=1 " + parameter.StrSqlSelectCondition;
                if (cmd.Connection == null)
                {
                    if (sqlConn != null && sqlConn.State != ConnectionState.Open)
                    {
                        sqlConn.Open();
                    }
                    cmd.Connection = sqlConn;
                }
                object obj = cmd.ExecuteScalar();
                if (obj != null)
                {
                    int count = (int)obj;
                    if (count > 0)
                    {
                        // Row numbers are 1-based: page 3 with page size 10 gives rows 21 to 30.
                        int startIndex = (parameter.IntPageIndex - 1) * parameter.IntPageSize + 1;
                        int endIndex = startIndex + parameter.IntPageSize - 1;
                        // A start past the end is pulled back one page from the last row, while
                        // the end index is kept: with count 45, size 10 and page 9, start 81
                        // becomes 36, end stays 90, and rows 36 to 45 come back.
                        if (startIndex > count)
                        {
                            startIndex = count - parameter.IntPageSize + 1;
                        }
                        // ROW_NUMBER over StrOrderField numbers the filtered rows, so the ROWNO
                        // column also appears in the result, and TOP caps the page at the page
                        // size.
                        string sqlPagination = "select Top  " + parameter.IntPageSize + " * from (select  *, ROW_NUMBER() Over( order by " + parameter.StrOrderField + ") as ROWNO  from ( " + strSqlSelect + ")as TempTable1) as TempTable where ROWNO between " + startIndex + " and " + endIndex;
                        if (parameter.StrDsTablename == null)
                        {
                            parameter.StrDsTablename = parameter.StrTableName;
                        }
                        // ExecuteDataSet fills the page on the instance connection and closes it,
                        // and its result is merged into the DataSet returned here.
                        dset.Merge(ExecuteDataSet(sqlPagination, parameter.StrDsTablename));
                        // The total count is attached the same way as in SelectPagination, only
                        // when the page has rows.
                        if (dset.Tables[parameter.StrDsTablename].Rows.Count > 0)
                        {
                            dset.Tables[parameter.StrDsTablename].Rows[0].RowError = count.ToString();
                            dset.ExtendedProperties["SelectRowCount"] = count.ToString();
                        }
                    }
                    else
                    {
                        // With no matches an empty table without columns is added under the
                        // expected name.
                        if (count == 0)
                        {
                            string tableName = parameter.StrDsTablename;
                            if (tableName == null)
                            {
                                tableName = parameter.StrTableName;
                            }
                            DataTable tableTemp = new DataTable(tableName);
                            dset.Tables.Add(tableTemp);
                            dset.AcceptChanges();
                        }
                    }
                }
                return dset;
            }
            finally
            {
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
        }
        /// <summary>
        /// 转换成数据集
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        public DataSet ConvertTodataset(SqlCommand comm)
        {
            // sqlConn is dereferenced here and must not be null.
            if (sqlConn.State != ConnectionState.Open)
                sqlConn.Open();
            comm.Connection = sqlConn;
            DataSet ds = new DataSet();
            try
            {
                SqlDataAdapter sda = new SqlDataAdapter(comm);
                // With no table name, the result sets arrive as Table, Table1 and so on.
                sda.Fill(ds);
                if (sqlConn != null && sqlConn.State != ConnectionState.Closed)
                {
                    sqlConn.Close();
                }
            }
            catch (Exception ex)
            {
                // The connection is closed on failure as well as on success, and the error is
                // rethrown with only its message.
                if (sqlConn != null && sqlConn.State != ConnectionState.Closed)
                {
                    sqlConn.Close();
                }
                throw new Exception(ex.Message);
            }
            return ds;
        }

        public DataSet ConvertToDS(SqlCommand comm)
        {
            if (sqlConn.State != ConnectionState.Open)
                sqlConn.Open();
            comm.Connection = sqlConn;
            DataSet ds = new DataSet();
            try
            {
                SqlDataAdapter sda = new SqlDataAdapter(comm);
                // A command without a "@TableName" parameter throws here, which closes the
                // connection and rethrows the error with only its message.
                sda.Fill(ds, comm.Parameters["@TableName"].Value.ToString());
                if (sqlConn != null && sqlConn.State != ConnectionState.Closed)
                {
                    sqlConn.Close();
                }
            }
            catch (Exception ex)
            {
                if (sqlConn != null && sqlConn.State != ConnectionState.Closed)
                {
                    sqlConn.Close();
                }
                throw new Exception(ex.Message);
            }
            return ds;
        }

    }

}
