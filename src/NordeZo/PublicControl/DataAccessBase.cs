/*
 * Wraps SqlDataAdapter and SqlCommand to run queries and to push the changes of a DataTable back
 * to SQL Server. Instance methods share mConn, mTran and mAdapter, and mIsAutonomy decides
 * ownership: when true the object uses its own connection, closes it after each call and wraps
 * UpdateData in its own transaction; when false it works on the caller's connection and
 * transaction and leaves both open. Subclasses supply insert, update and delete SQL by overriding
 * OnGeneratingCommand and observe each row through the row handlers or the RowUpdating and
 * RowUpdated events. The static methods build SELECT text from SelectPaginationParameter and run
 * either a plain query or a count followed by the P_SelectPagination procedure.
 */
using System;
using System.Data.SqlClient ;
using System.Data ;
using Services.PUBLIC;
namespace NordeZo.PublicControl
{
    /// <summary>
    /// 抽象类的SelectDataSet和UpdataDataSet被SelectDAL和UpdateDAL所用,具体情况修改抽象类
    /// </summary>
    public class DataAccessBase
    {
        #region 事件
        /// <summary>
        /// Re-raised by mAdapter_RowUpdating and mAdapter_RowUpdated for each row UpdateData sends,
        /// with this object as sender instead of the adapter.
        /// </summary>
        public event SqlRowUpdatingEventHandler RowUpdating;
        public event SqlRowUpdatedEventHandler RowUpdated;
        #endregion

        #region 成员变量
        //---------------------公共成员变量----------------
        protected bool mIsAutonomy = true;
        /// <summary>
        /// Only ConflictModel.Continue changes behaviour: failed rows are marked and skipped and
        /// UpdateData returns false; any other value lets the adapter throw on the first failed
        /// row.
        /// </summary>
        protected ConflictModel mConflictModel = ConflictModel.RollBack;
        /// <summary>
        /// Owned and closed by this object only while mIsAutonomy is true.
        /// </summary>
        protected SqlConnection mConn = null;
        protected SqlTransaction mTran = null;
        /// <summary>
        /// Replaced by each SelectDataSet call; UpdateData reuses whichever adapter is current and
        /// sets its insert, update and delete commands.
        /// </summary>
        protected SqlDataAdapter mAdapter = new SqlDataAdapter(); 
        protected DataTable mOprationData = null;
        /// <summary>
        /// Reset at the start of UpdateData and set by a thrown error or a row error; read through
        /// HasException.
        /// </summary>
        protected bool mHasException = false;
        #endregion
        #region 构造方法
        public DataAccessBase()
        {
            // The default constructor is autonomous: it builds its own connection, unopened, with
            // no transaction.
            this.mConn = Connecter.CreateConnection();
            this.mTran = null;
        }
        #endregion
        //初始化所有成员变量
        public DataAccessBase(bool isAutonomy,ConflictModel conflictModel,SqlConnection conn,SqlTransaction tran,DataTable dt)
        {
            this.mIsAutonomy = isAutonomy;
            this.mConflictModel = conflictModel;
            this.mConn = conn;
            this.mTran = tran;
            this.mOprationData = dt;
            // In autonomous mode the supplied connection and transaction are discarded for a fresh
            // connection, so they only matter when isAutonomy is false; the DataTable is kept
            // either way.
            if (isAutonomy)
            {
                this.mConn = Connecter.CreateConnection();
                this.mTran = null;
            }
        }

        #region 公共属性

        /// <summary>
        /// True after the last UpdateData met any error, including row errors that
        /// ConflictModel.Continue let it skip.
        /// </summary>
        public bool HasException
        {
            get{return this.mHasException;}
        }
        public DataTable OprationData
        {
            get{return this.mOprationData;}
            set{this.mOprationData = value; }
        }
        #endregion
        #region 封装方法
        /// <summary>
        /// 执行查询，返回DataSet类型数据(支持多表连接)，完成后关闭数据库连接
        /// </summary>
        /// <param name="selectCommand">查询语句</param>
        /// <param name="tableNames">表名</param>
        /// <returns>包含查询结果的DataSet对象</returns>
        public virtual DataSet SelectDataSet(SqlCommand selectCommand, string[] tableNames)
        {
            try
            {
                // A new adapter per call keeps table mappings from earlier calls out of this one;
                // adding a second mapping for "Table" to the same adapter would throw.
                mAdapter = new SqlDataAdapter();
                DataSet dsResult = new DataSet();
                

                // Overrides any timeout the caller set on the command; the value is in seconds.
                selectCommand.CommandTimeout = 180; //设置执行sql超时时间
                
                // A connection already on the command wins; otherwise mConn is used, and only when
                // that is null does the thread-cached connection from Connecter.GetConnection fill
                // in.
                if (selectCommand.Connection == null)
                {
                    if (this.mConn == null)
                    {
                        this.mConn = Connecter.GetConnection();
                    }
                    selectCommand.Connection = this.mConn;
                }
               
                mAdapter.SelectCommand = selectCommand;
                

                // Fill names successive result sets Table, Table1, Table2 and so on, so tableNames
                // {"Orders", "Lines"} maps the first result to Orders and the second to Lines;
                // results past the array keep their default names, and a null array throws before
                // any query runs.
                for (int tableIndex = 0; tableIndex < tableNames.Length; tableIndex++)
                {
                    if (tableIndex == 0)
                    {
                        mAdapter.TableMappings.Add("Table", tableNames[tableIndex]);
                    }
                    else
                    {
                        mAdapter.TableMappings.Add("Table" + tableIndex.ToString(), tableNames[tableIndex]);
                    }
                }

                // Opening here means Fill finds the connection open and leaves it open, so in
                // non-autonomous mode the caller's connection stays usable afterwards.
                if (mAdapter.SelectCommand.Connection.State != ConnectionState.Open)
                {
                    mAdapter.SelectCommand.Connection.Open();
                }
                mAdapter.Fill(dsResult);
                return dsResult;
            }
            finally
            {
                // Only an autonomous object closes the connection, and then it closes whichever
                // connection the command carried, even one the caller attached.
                if (this.mIsAutonomy)
                {
                    if (mAdapter.SelectCommand.Connection != null)
                    {
                        mAdapter.SelectCommand.Connection.Close();
                    }
                }
            }
            
        }
        /// <summary>
        /// 通用SELECT类分页方法
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static DataSet SelectDataSet(SelectPaginationParameter parameter)
        {
            // IsNotPagination picks the plain SelectData query; otherwise the count-and-page path
            // runs.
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
        /// 执行查询，返回影响的行数（主要在数据库大量数据插入查询方面使用）,完成后关闭数据库连接
        /// </summary>
        /// <param name="selectCommand">查询语句</param>
        /// <returns>影响的行数</returns>
        public virtual int SelectNonQuery(SqlCommand selectCommand)
        {
            try
            {
                //如果遇到Connection为空则使用默认的Connection
                if (selectCommand.Connection == null)
                {
                    // Unlike SelectDataSet, this always replaces mConn with the thread-cached
                    // connection instead of reusing an existing mConn.
                    this.mConn = Connecter.GetConnection();
                    selectCommand.Connection = this.mConn;
                }
                if (selectCommand.Connection.State != ConnectionState.Open)
                {
                    selectCommand.Connection.Open();
                }
                // Returns the affected row count the server reports, which is -1 for statements
                // that do not count rows.
                return selectCommand.ExecuteNonQuery();
            }
            finally
            {
                if (this.mIsAutonomy)
                {
                    if (selectCommand.Connection != null)
                    {
                        selectCommand.Connection.Close();
                    }
                }
            }
        }
        /// <summary>
        /// 代替DataSet的Select方法
        /// </summary>
        /// <param name="selectCommand">查询语句</param>
        /// <returns>返回第一行第一列的值</returns>
        public virtual object SelectScalar(SqlCommand selectCommand)
        {
            try
            {
                //如果遇到Connection为空则使用默认的Connection
                if (selectCommand.Connection == null)
                {
                    // Same connection rule as SelectNonQuery: mConn is overwritten with the
                    // thread-cached connection.
                    this.mConn = Connecter.GetConnection();
                    selectCommand.Connection = this.mConn;
                }
                if (selectCommand.Connection.State != ConnectionState.Open)
                {
                    selectCommand.Connection.Open();
                }
                // Returns the first column of the first row, null when there is no row and DBNull
                // when that value is SQL NULL.
                return selectCommand.ExecuteScalar();
            }
            finally
            {
                if (mIsAutonomy == true)
                {
                    if (selectCommand.Connection != null)
                    {
                        selectCommand.Connection.Close();
                    }
                }
            }
           
        }
        /// <summary>
        /// 执行Update方法，如果设置了隔离级别，使用数据库事务,完成后关闭数据库连接
        /// </summary>
        /// <returns>完成后无异常返回true</returns>
        public bool UpdateData()
        {
            // UpdateData needs OprationData set first, through the constructor or the property.
            if (this.mOprationData == null)
                throw new ArgumentNullException("DataTable");

            this.mHasException = false;
            // Removing before adding keeps each handler attached once, however many times
            // UpdateData runs on the same adapter; removing a handler that is not attached does
            // nothing.
            this.mAdapter.RowUpdating -= mAdapter_RowUpdating;
            this.mAdapter.RowUpdated -= mAdapter_RowUpdated;
            this.mAdapter.RowUpdating += mAdapter_RowUpdating;
            this.mAdapter.RowUpdated += mAdapter_RowUpdated;

            try
            {
                // Fresh, empty commands on each call, bound to mConn; they have no text until
                // OnGeneratingCommand fills them, so a subclass must override it for every kind of
                // change present in the table.
                this.mAdapter.UpdateCommand = new SqlCommand();
                this.mAdapter.InsertCommand = new SqlCommand();
                this.mAdapter.DeleteCommand = new SqlCommand();

                this.mAdapter.UpdateCommand.Connection = this.mConn;
                this.mAdapter.InsertCommand.Connection = this.mConn;
                this.mAdapter.DeleteCommand.Connection = this.mConn;
                // Autonomous mode opens the connection if needed and runs the whole Update in one
                // new transaction, committed only when Update returns.
                if (mIsAutonomy)
                {
                    if (mConn.State != ConnectionState.Open)
                    {
                        mConn.Open();
                    }
                    mTran = this.mConn.BeginTransaction();
                    using (SqlTransaction trans = this.mTran)
                    {
                        this.mAdapter.UpdateCommand.Transaction = this.mTran;
                        this.mAdapter.InsertCommand.Transaction = this.mTran;
                        this.mAdapter.DeleteCommand.Transaction = this.mTran;

                        // Called in the order Insert, Update, Delete, after connection and
                        // transaction are set, so an override can read both from the command it
                        // receives.
                        OnGeneratingCommand("Insert", this.mAdapter.InsertCommand);
                        OnGeneratingCommand("Update", this.mAdapter.UpdateCommand);
                        OnGeneratingCommand("Delete", this.mAdapter.DeleteCommand);
                        this.mAdapter.Update(this.mOprationData);
                        this.mTran.Commit();
                    }
                }
                else
                {
                    // Non-autonomous mode enlists in the caller's transaction, which may be null;
                    // commit, rollback and the connection's lifetime stay with the caller.
                    this.mAdapter.UpdateCommand.Transaction = this.mTran;
                    this.mAdapter.InsertCommand.Transaction = this.mTran;
                    this.mAdapter.DeleteCommand.Transaction = this.mTran;

                    OnGeneratingCommand("Insert", this.mAdapter.InsertCommand);
                    OnGeneratingCommand("Update", this.mAdapter.UpdateCommand);
                    OnGeneratingCommand("Delete", this.mAdapter.DeleteCommand);
                    this.mAdapter.Update(this.mOprationData);
                }
            }
            catch (Exception ex)
            {

                // Rollback is only attempted for the object's own transaction while it still
                // reports a connection; once the using block has disposed it, or after a commit,
                // Connection is null and the rollback is skipped.
                if (this.mIsAutonomy && this.mTran != null && this.mTran.Connection != null)
                {
                    this.mTran.Rollback();
                }
                this.mHasException = true;
                // Errors are rethrown, so a thrown failure never produces a false result.
                throw ex;
            }
            finally
            {
                if (this.mConn != null)
                {
                    // A non-autonomous caller's connection is left open.
                    if (this.mIsAutonomy)
                    {
                        this.mConn.Close();
                    }
                }
            }
            // False comes back only for row errors skipped under ConflictModel.Continue: if two of
            // five rows fail, both carry RowError, the other three are committed and the method
            // returns false.
            return !this.mHasException;
        }
        #endregion
        #region 静态分页方法
        /// <summary>
        /// 多表的高级库查询方法，不分页，返回dataset。完成后关闭数据库连接
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static DataSet SelectData(SelectPaginationParameter parameter)
        {
            SqlConnection myCon = null;
            try
            {
                SqlDataAdapter myda = null;
                DataSet objDs = null;

                // Condition text is normalised before use: trimmed, a leading WHERE removed in any
                // case, and AND prepended unless it already starts with "AND " or "AND(". For
                // example "where Code='A'" becomes "AND  Code='A'", giving ... Where 1=1 AND
                // Code='A'.
                string strSql = parameter.StrSqlSelectCondition == null ? "" : parameter.StrSqlSelectCondition.Trim();

                if (strSql != "")
                {
                    if (strSql.Length >= 5 && strSql.Substring(0, 5).ToUpper() == "WHERE")
                    {
                        strSql = strSql.Substring(5);
                    }
                    if (strSql.Length < 4 || (strSql.Substring(0, 4).ToUpper() != "AND " && strSql.Substring(0, 4).ToUpper() != "AND("))
                    {
                        strSql = "AND " + strSql;
                    }
                }

                // Field list, table name, condition and order text are all inserted into the
                // statement as written; a null StrOrderField omits the ORDER BY.
                strSql = "SELECT " + parameter.StrSelectField + " FROM " + parameter.StrTableName + " Where 1=1 " + strSql;
                if (parameter.StrOrderField != null)
                {
                    strSql = strSql + " ORDER BY " + parameter.StrOrderField;
                }

                // Uses the thread-cached connection, or a new one if the cached one is in use; the
                // finally block closes it.
                myCon = Connecter.GetConnection();
                myda = new SqlDataAdapter(strSql, myCon);
                // The result table is named StrDsTablename when set, otherwise StrTableName.
                if (parameter.StrDsTablename == null)
                {
                    myda.TableMappings.Add("Table", parameter.StrTableName);
                }
                else
                {
                    myda.TableMappings.Add("Table", parameter.StrDsTablename);
                }
                objDs = new DataSet();
                myda.Fill(objDs);
                return objDs;
            }
            finally
            {
                if (myCon != null)
                {
                    myCon.Close();
                }
            }
        }

        /// <summary>
        /// 高级库层进行带数据筛选的分页查询，完成后关闭数据库连接
        /// </summary>
        /// <param name="parameter">分页查询参数</param>
        /// <returns>DataSet</returns>
        public static DataSet SelectPagination(SelectPaginationParameter parameter)
        {
            SqlConnection myCon = null;
            try
            {
                SqlDataAdapter myda = new SqlDataAdapter();
                DataSet objDs = new DataSet();
                int selectCnt = 0;
                SqlCommand myCmd = new SqlCommand();
                // Same condition normalisation as SelectData; the result is appended after WHERE
                // 1=1 in the count query and passed unchanged as @strWhere to the procedure.
                string strwhere = parameter.StrSqlSelectCondition == null ? "" : parameter.StrSqlSelectCondition.Trim();

                if (strwhere != "")
                {
                    if (strwhere.Length >= 5 && strwhere.Substring(0, 5).ToUpper() == "WHERE")
                    {
                        strwhere = strwhere.Substring(5);
                    }
                    if (strwhere.Length < 4 || (strwhere.Substring(0, 4).ToUpper() != "AND " && strwhere.Substring(0, 4).ToUpper() != "AND("))
                    {
                        strwhere = "AND " + strwhere;
                    }
                }
                // Checked only after the condition is normalised; a null table name stops before
                // any connection is opened.
                if (parameter.StrTableName == null)
                {
                    throw new Exception("表名不能为空");
                }
                myCmd.CommandText = "SELECT COUNT(*) FROM " + parameter.StrTableName + " WHERE 1=1 " + strwhere;
                myCmd.CommandType = CommandType.Text;
                // myCmd was just created, so this branch always runs: a new connection is opened
                // here and closed in finally.
                if (myCmd.Connection == null)
                {
                    myCon = Connecter.CreateConnection();
                    if (myCon.State != ConnectionState.Open) myCon.Open();
                    myCmd.Connection = myCon;
                }
                object mySelectCnt = myCmd.ExecuteScalar();
                if (mySelectCnt != null)
                {
                    // COUNT(*) comes back as an int, which is unboxed here; a null result skips
                    // both branches and returns an empty DataSet with no tables.
                    selectCnt = (int)mySelectCnt;
                    if (selectCnt > 0)
                    {
                        //判断IntPageIndex * IntPageSize与SelectCnt的余数是否为0，是则IntPageIndex无需加1
                        if (selectCnt <= ((parameter.IntPageIndex - 1) * parameter.IntPageSize))
                        {
                            int remainder;
                            parameter.IntPageIndex = Math.DivRem(selectCnt, parameter.IntPageSize, out remainder);
                            parameter.IntPageIndex = remainder == 0 ? parameter.IntPageIndex : parameter.IntPageIndex + 1;
                        }
                        // The same command and open connection are reused for the paging
                        // procedure; @SelectType is fixed at 0.
                        myCmd.CommandText = "P_SelectPagination";
                        myCmd.CommandType = CommandType.StoredProcedure;
                        myCmd.Parameters.AddWithValue("@TableName", parameter.StrTableName);
                        myCmd.Parameters.AddWithValue("@PageSize", parameter.IntPageSize);
                        myCmd.Parameters.AddWithValue("@PageIndex", parameter.IntPageIndex);
                        myCmd.Parameters.AddWithValue("@OrderType", parameter.IntOrderType);
                        myCmd.Parameters.AddWithValue("@OrderField", parameter.StrOrderField);
                        myCmd.Parameters.AddWithValue("@SelectField", parameter.StrSelectField);
                        myCmd.Parameters.AddWithValue("@strWhere", strwhere);
                        myCmd.Parameters.AddWithValue("@SelectType", 0);
                        myda.SelectCommand = myCmd;
                        // A missing dataset table name is filled with the table name and written
                        // back into parameter.
                        if (parameter.StrDsTablename == null)
                        {
                            parameter.StrDsTablename = parameter.StrTableName;
                        }
                        myda.TableMappings.Add("Table", parameter.StrDsTablename);
                        myda.Fill(objDs);
                        //将总记录数选出
                        if (objDs.Tables[parameter.StrDsTablename].Rows.Count > 0)
                        {
                            // The total count is stored twice as text: as the first row's
                            // RowError, which also marks that row and table as having errors, and
                            // as the SelectRowCount extended property. Nothing is stored when the
                            // returned page is empty.
                            objDs.Tables[parameter.StrDsTablename].Rows[0].RowError = selectCnt.ToString();
                            objDs.ExtendedProperties["SelectRowCount"] = selectCnt.ToString();
                        }
                    }
                    else if (selectCnt == 0)
                    {
                        // No matching rows gives a DataSet holding one empty table, with no
                        // columns, named as the mapping would have named it.
                        string newTableName;
                        if (parameter.StrDsTablename == null)
                        {
                            newTableName = parameter.StrTableName;
                        }
                        else
                        {
                            newTableName = parameter.StrDsTablename;
                        }
                        DataTable dt = new DataTable(newTableName);
                        objDs.Tables.Add(dt);
                        objDs.AcceptChanges();
                    }
                }
                return objDs;
            }
            finally
            {
                if (myCon != null)
                {
                    myCon.Close();
                }
            }
        }
        /// <summary>
        /// 静态的SelectPagination方法，为分页显示提供符合条件的记录集，第一行包含总记录数
        /// 完成后关闭连接
        /// </summary>
        /// <param name="tableName">数据表名</param>
        /// <param name="pageSize">每页大小</param>
        /// <param name="pageIndex">页索引</param>
        /// <param name="orderType">排序方式（0：按升序；非0：按倒序）</param>
        /// <param name="orderField">拍序字段名</param>
        /// <param name="selectField">要检索的列名</param>
        /// <param name="sqlCondition">数据筛选的Sql语句，为空不进行数据筛选</param>
        /// <param name="selectType">返回记录的方式（0：DataSet；1：DataReader）</param>
        /// <returns>DataSet</returns>
        public static DataSet SelectPagination(string tableName, int pageSize, int pageIndex, int orderType, string orderField, string selectField, string sqlCondition, int selectType)
        {
            SqlConnection myCon = null;
            try
            {
                SqlDataAdapter myda = new SqlDataAdapter();
                DataSet objDs = new DataSet();

                SqlCommand myCmd = new SqlCommand();
                // Unlike the parameter overload, a leading WHERE is not removed here; only the AND
                // prefix is added, and there is no count query or page clamping.
                string strWhere = sqlCondition == null ? "" : sqlCondition.Trim();
                if (strWhere != "")
                {
                    if (strWhere.Length < 4 || (strWhere.Substring(0, 4).ToUpper() != "AND " && strWhere.Substring(0, 4).ToUpper() != "AND("))
                    {
                        strWhere = "AND " + strWhere;
                    }
                }
                myCmd.CommandText = "P_SelectPagination";
                myCmd.CommandType = CommandType.StoredProcedure;
                myCmd.Parameters.AddWithValue("@TableName", tableName);
                myCmd.Parameters.AddWithValue("@PageSize", pageSize);
                myCmd.Parameters.AddWithValue("@PageIndex", pageIndex);
                myCmd.Parameters.AddWithValue("@OrderType", orderType);
                myCmd.Parameters.AddWithValue("@OrderField", orderField);
                myCmd.Parameters.AddWithValue("@SelectField", selectField);
                myCmd.Parameters.AddWithValue("@strWhere", strWhere);
                // selectType is passed to the procedure as given, but the result is always read
                // through Fill into a DataSet.
                myCmd.Parameters.AddWithValue("@SelectType", selectType);
                if (myCmd.Connection == null)
                {
                    myCon = Connecter.CreateConnection();
                    if (myCon.State != ConnectionState.Open) myCon.Open();
                    myCmd.Connection = myCon;
                }
                myda.SelectCommand = myCmd;
                // The single result is mapped to a table named tableName.
                myda.TableMappings.Add("Table", tableName);
                myda.Fill(objDs);
                return objDs;
            }
            finally
            {
                if (myCon != null)
                {
                    myCon.Close();
                }
            }
        }
        #endregion
        //-------------------------------------受保护的方法------------------------------------
        #region 受保护的方法
        /// <summary>
        /// 用来动态指定SqlCommand的Xml
        /// </summary>
        /// <param name="commandType">命令类型</param>
        /// <param name="command">命令</param>        
        protected virtual void OnGeneratingCommand(string commandType, SqlCommand command)
        {

        }
        /// <summary>
        /// 在数据更改之后发生的事件（当前用户的更改是可以Override的）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void mAdapter_RowUpdated(object sender, SqlRowUpdatedEventArgs e)
        {
            // Under ConflictModel.Continue a failed row is marked with the error message and the
            // adapter moves on; otherwise the status stays ErrorsOccurred and the adapter throws,
            // which reaches UpdateData's catch. Either way HasException becomes true.
            if (e.Status == UpdateStatus.ErrorsOccurred)
            {
                this.mHasException = true;
                if (this.mConflictModel == ConflictModel.Continue)
                {
                    e.Status = UpdateStatus.Continue;
                    e.Row.RowError = e.Errors.Message;
                }
            }
            // Subscribers are told about every row, successful or not; an override that skips the
            // base call loses both the error flag and the event.
            if (this.RowUpdated != null)
            {
                this.RowUpdated(this, e);
            }
        }
        /// <summary>
        /// 在数据更改之前发生的事件（当前用户的更改是可以Override的）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void mAdapter_RowUpdating(object sender, SqlRowUpdatingEventArgs e)
        {
            // Forwards the adapter's event unchanged, letting subscribers alter the command or
            // status before the row is sent.
            if (this.RowUpdating != null)
            {
                this.RowUpdating(this, e);
            }
        }
        #endregion
    }
}
