/*
 * Exercises SQLHelper: paging and plain selects driven by a SelectPaginationParameter, filling
 * named tables from commands, SQL texts and the P_SelectPagination procedure, non-queries with
 * output parameters and rollback on failure, and DBAdapterUpdate raising row events while it
 * saves. The parameterless helper connects with the static SQLHelper.SQLConnectionString. The
 * (bool, transaction, connection) constructor works on the caller's open connection and, when
 * given, the caller's transaction, whose rollback then undoes the work.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using DBUtility;
using Services.PUBLIC;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Runs one at a time with the other Database tests, since they share one database and a static
    /// connection string.
    /// </summary>
    [Collection("Database")]
    public class SQLHelperTests
    {
        /// <summary>
        /// IntOrderType 0 sorts ascending and 1 sorts descending, as the assertions below show.
        /// </summary>
        private static SelectPaginationParameter Page(string table, int index, int size, int orderType)
        {
            return new SelectPaginationParameter
            {
                StrTableName = table, StrSelectField = "Id, Name", StrOrderField = "Id",
                IntPageIndex = index, IntPageSize = size, IntOrderType = orderType,
            };
        }

        [Fact]
        public void SelectDataSetWithoutPaginationFoldsTheWhereIntoTheQuery()
        {
            StandIn.CreateTable("H1", 5);
            SelectPaginationParameter parameter = Page("H1", 0, 0, 0);
            parameter.IsNotPagination = true;
            // The condition carries its own WHERE and the order field its own DESC, and both are
            // used as written: Ids above 2, highest first, in the table named by StrDsTablename.
            parameter.StrSqlSelectCondition = "WHERE Id > 2";
            parameter.StrOrderField = "Id DESC";
            parameter.StrDsTablename = "Result";

            DataSet data = new SQLHelper().SelectDataSet(parameter);

            Assert.Equal(new[] { 5, 4, 3 }, StandIn.Ids(data.Tables["Result"]));
        }

        [Fact]
        public void SelectDataSetPagesThroughTheProcedureWithTheTotal()
        {
            StandIn.CreateTable("H2", 7);
            SelectPaginationParameter parameter = Page("H2", 2, 3, 0);
            parameter.StrSqlSelectCondition = "Amount > 0";

            DataSet data = new SQLHelper().SelectDataSet(parameter);

            // Page 2 of size 3 over 7 rows is Ids 4 to 6. The condition has no WHERE and all 7
            // rows pass it, so the total is 7, stored as text in SelectRowCount and in the first
            // row's RowError.
            Assert.Equal(new[] { 4, 5, 6 }, StandIn.Ids(data.Tables["H2"]));
            Assert.Equal("7", data.ExtendedProperties["SelectRowCount"]);
            Assert.Equal("7", data.Tables["H2"].Rows[0].RowError);
            // A descending page 1 of size 3 starts from the top: 7, 6, 5.
            Assert.Equal(new[] { 7, 6, 5 }, StandIn.Ids(new SQLHelper().SelectPagination(Page("H2", 1, 3, 1)).Tables["H2"]));
        }

        [Fact]
        public void SelectPaginationFallsBackToTheLastPageAndAnswersEmptyOrMissingTables()
        {
            StandIn.CreateTable("H2b", 7);
            SelectPaginationParameter pastTheEnd = Page("H2b", 5, 3, 0);
            // Seven rows in pages of 3 make 3 pages, so index 5 falls back to page 3, which holds
            // only Id 7. That index is written back into the parameter.
            Assert.Equal(new[] { 7 }, StandIn.Ids(new SQLHelper().SelectPagination(pastTheEnd).Tables["H2b"]));
            Assert.Equal(3, pastTheEnd.IntPageIndex);
            using (var connection = new SqlConnection(SQLHelper.SQLConnectionString))
            {
                connection.Open();
                // A helper on the caller's open connection with no transaction pages the same way.
                Assert.Equal(new[] { 1, 2, 3 }, StandIn.Ids(new SQLHelper(false, null, connection).SelectPagination(Page("H2b", 1, 3, 0)).Tables["H2b"]));
            }

            SelectPaginationParameter none = Page("H2b", 1, 3, 0);
            none.StrSqlSelectCondition = "AND Id > 100";
            none.StrDsTablename = "Nothing";
            DataSet empty = new SQLHelper().SelectPagination(none);
            // No row passes, yet the result still holds an empty table under StrDsTablename.
            Assert.Equal(0, empty.Tables["Nothing"].Rows.Count);

            Exception error = Assert.Throws<Exception>(() => new SQLHelper().SelectPagination(Page(null, 1, 3, 0)));
            Assert.Equal("表名不能为空", error.Message);
        }

        [Fact]
        public void SelectPaginationBySqlPagesWithRowNumber()
        {
            StandIn.CreateTable("H4", 6);
            SelectPaginationParameter parameter = Page("H4", 2, 2, 0);
            parameter.StrSqlSelectCondition = " AND Id > 1";
            parameter.StrDsTablename = "Page";

            DataSet data = new SQLHelper().SelectPagination_By_Sql(parameter);

            // The leading-AND condition keeps Ids 2 to 6, which is five rows. Page 2 of size 2 is
            // 4 and 5, and the total is 5.
            Assert.Equal(new[] { 4, 5 }, StandIn.Ids(data.Tables["Page"]));
            Assert.Equal("5", data.ExtendedProperties["SelectRowCount"]);
            // With no condition, 6 rows give 3 pages of 2, so index 9 falls back to the last page,
            // 5 and 6, in a table named after the source.
            Assert.Equal(new[] { 5, 6 }, StandIn.Ids(new SQLHelper().SelectPagination_By_Sql(Page("H4", 9, 2, 0)).Tables["H4"]));
            using (var connection = new SqlConnection(SQLHelper.SQLConnectionString))
            {
                connection.Open();
                Assert.Equal(new[] { 1, 2 }, StandIn.Ids(new SQLHelper(false, null, connection).SelectPagination_By_Sql(Page("H4", 1, 2, 0)).Tables["H4"]));
            }
        }

        [Fact]
        public void CommandsAndSqlFillTheNamedTables()
        {
            StandIn.CreateTable("H5", 4);
            var two = new SqlCommand("SELECT Id FROM H5 WHERE Id < 3; SELECT Id FROM H5 WHERE Id = @Id");
            two.Parameters.AddWithValue("@Id", 4);
            // Each result set of the batch fills the next name in order.
            DataSet data = new SQLHelper().SelectDataSet(two, new[] { "Small", "Four" });
            Assert.Equal(new[] { 1, 2 }, StandIn.Ids(data.Tables["Small"]));
            Assert.Equal(new[] { 4 }, StandIn.Ids(data.Tables["Four"]));

            // The (object)0 casts pick the SqlParameter(string, object) constructor. A bare 0
            // would convert to SqlDbType and choose the type overload instead, leaving no value.
            DataSet page = new SQLHelper().ExecuteDataSet("P_SelectPagination", new[] { "Page" },
                new SqlParameter("@TableName", "H5"), new SqlParameter("@PageSize", 2), new SqlParameter("@PageIndex", 2),
                new SqlParameter("@OrderType", (object)0), new SqlParameter("@OrderField", "Id"), new SqlParameter("@SelectField", "Id"),
                new SqlParameter("@strWhere", ""), new SqlParameter("@SelectType", (object)0));
            Assert.Equal(new[] { 3, 4 }, StandIn.Ids(page.Tables["Page"]));
            DataSet text = new SQLHelper().ExecuteDataSet("SELECT Id FROM H5 WHERE Id > @Id", new[] { "Text" }, new SqlParameter("@Id", 2));
            Assert.Equal(new[] { 3, 4 }, StandIn.Ids(text.Tables["Text"]));

            // There is one SQL text per table name, and with fewer texts than names the result is
            // null.
            DataSet sqls = new SQLHelper().ExecuteDataSet(new[] { "SELECT Id FROM H5 WHERE Id = 1", "SELECT Id FROM H5 WHERE Id = 2" }, new[] { "A", "B" });
            Assert.Equal(new[] { 2 }, StandIn.Ids(sqls.Tables["B"]));
            Assert.Null(new SQLHelper().ExecuteDataSet(new[] { "SELECT Id FROM H5" }, new[] { "A", "B" }));
            Assert.Equal(4, new SQLHelper().ExecuteDataSet("SELECT Id FROM H5", "All").Tables["All"].Rows.Count);

            // The table is read by position, both on the helper's own connection and on an open
            // caller connection.
            Assert.Equal(4, new SQLHelper().ConvertTodataset(new SqlCommand("SELECT Id FROM H5")).Tables[0].Rows.Count);
            using (var connection = new SqlConnection(SQLHelper.SQLConnectionString))
            {
                connection.Open();
                Assert.Equal(4, new SQLHelper(false, null, connection).ConvertTodataset(new SqlCommand("SELECT Id FROM H5")).Tables[0].Rows.Count);
            }
            var procedure = new SqlCommand("P_SelectPagination") { CommandType = CommandType.StoredProcedure };
            procedure.Parameters.AddWithValue("@TableName", "H5");
            procedure.Parameters.AddWithValue("@PageSize", 3);
            procedure.Parameters.AddWithValue("@PageIndex", 1);
            procedure.Parameters.AddWithValue("@OrderType", 1);
            procedure.Parameters.AddWithValue("@OrderField", "Id");
            procedure.Parameters.AddWithValue("@SelectField", "Id");
            procedure.Parameters.AddWithValue("@strWhere", "");
            procedure.Parameters.AddWithValue("@SelectType", 0);
            // Descending, page 1 of size 3 over 4 rows is 4, 3, 2, and the filled table is found
            // under H5.
            Assert.Equal(new[] { 4, 3, 2 }, StandIn.Ids(new SQLHelper().ConvertToDS(procedure).Tables["H5"]));
        }

        [Fact]
        public void ExecuteNonQueryCountsRowsAndReturnsTheOutputParameter()
        {
            StandIn.CreateTable("H6", 3);
            var update = new SqlCommand("UPDATE H6 SET Amount = @Amount WHERE Id > @Id");
            update.Parameters.AddWithValue("@Amount", 99);
            update.Parameters.AddWithValue("@Id", 1);
            // Id > 1 matches two of the three rows, so the affected count is 2.
            Assert.Equal(2, new SQLHelper().ExecuteNonQuery(update));

            StandIn.Scalar("CREATE PROCEDURE P_H6_Add @Name NVARCHAR(50), @Number NVARCHAR(60) OUTPUT AS "
                + "BEGIN INSERT INTO H6 (Id, Name, Amount) VALUES (10, @Name, 0); SET @Number = 'NO-' + @Name; END");
            var add = new SqlCommand("P_H6_Add") { CommandType = CommandType.StoredProcedure };
            add.Parameters.AddWithValue("@Name", "ten");
            add.Parameters.Add("@Number", SqlDbType.NVarChar, 60).Direction = ParameterDirection.Output;
            // Given an output parameter's name, ExecuteNonQuery returns that parameter's value
            // after the procedure runs, and the procedure's insert adds the fourth row.
            Assert.Equal("NO-ten", new SQLHelper().ExecuteNonQuery(add, "@Number"));
            Assert.Equal(4, StandIn.Scalar("SELECT COUNT(*) FROM H6"));
        }

        [Fact]
        public void ExecuteNonQueryRollsBackAndRethrowsWhenTheCommandFails()
        {
            StandIn.CreateTable("H6b", 2);
            var failing = new SqlCommand("UPDATE H6b SET Amount = 0; INSERT INTO H6b (Id, Name, Amount) VALUES (@Id, 'twice', 0)");
            failing.Parameters.AddWithValue("@Id", 1);

            // The update zeroes both Amounts, then the insert reuses Id 1 and fails. The sum
            // staying 10 + 20 = 30 shows the update was rolled back. Assert.Throws matches
            // Exception exactly, so the failure comes back as that base type.
            Assert.Throws<Exception>(() => new SQLHelper().ExecuteNonQuery(failing));
            Assert.Equal(30, StandIn.Scalar("SELECT SUM(Amount) FROM H6b"));
        }

        [Fact]
        public void ExecuteNonQueryWithTransRunsInTheCallersTransaction()
        {
            StandIn.CreateTable("H6c", 2);
            using (var connection = new SqlConnection(SQLHelper.SQLConnectionString))
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                var helper = new SQLHelper(false, transaction, connection);
                // Inside the caller's transaction, success returns true and a failing command
                // returns false instead of throwing. The rollback then restores both deleted rows.
                Assert.True(helper.ExecuteNonQueryWithTrans(new SqlCommand("DELETE FROM H6c")));
                Assert.False(helper.ExecuteNonQueryWithTrans(new SqlCommand("INSERT INTO Missing VALUES (1)")));
                transaction.Rollback();
            }
            Assert.Equal(2, StandIn.Scalar("SELECT COUNT(*) FROM H6c"));
        }

        [Fact]
        public void DBAdapterUpdateSavesTheTableAndRaisesTheRowEvents()
        {
            StandIn.CreateTable("H7", 3);
            DataTable table = new SQLHelper().ExecuteDataSet("SELECT Id, Name, Amount FROM H7 ORDER BY Id", "H7").Tables["H7"];
            table.Rows[0]["Name"] = "changed";
            table.Rows[2].Delete();
            table.Rows.Add(4, "new", 40);
            var helper = new SQLHelper();
            int updating = 0, updated = 0;
            helper.RowUpdating += (sender, e) => updating++;
            helper.RowUpdated += (sender, e) => updated++;

            Assert.True(helper.DBAdapterUpdate(table, StandIn.SaveCommand(new SqlCommand(), "Insert", "H7"),
                StandIn.SaveCommand(new SqlCommand(), "Update", "H7"), StandIn.SaveCommand(new SqlCommand(), "Delete", "H7")));

            // One edit, one delete and one insert make three changed rows, each raising
            // RowUpdating and RowUpdated once. Id 3 is gone, so the names read changed, Name2,
            // new.
            Assert.Equal(new[] { 3, 3 }, new[] { updating, updated });
            Assert.Equal("changed,Name2,new", string.Join(",", new SQLHelper().ExecuteDataSet("SELECT Name FROM H7 ORDER BY Id", "H7")
                .Tables["H7"].Rows.Cast<DataRow>().Select(row => row["Name"])));
        }

        [Fact]
        public void DBAdapterUpdateInTheCallersTransactionGoesWithItsRollback()
        {
            StandIn.CreateTable("H7b", 1);
            DataTable table = new SQLHelper().ExecuteDataSet("SELECT Id, Name, Amount FROM H7b", "H7b").Tables["H7b"];
            table.Rows.Add(2, "two", 20);
            using (var connection = new SqlConnection(SQLHelper.SQLConnectionString))
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                // Only rows were added, so null update and delete commands are enough.
                Assert.True(new SQLHelper(false, transaction, connection).DBAdapterUpdate(table, StandIn.SaveCommand(new SqlCommand(), "Insert", "H7b"), null, null));
                Assert.Equal(2, (int)new SqlCommand("SELECT COUNT(*) FROM H7b", connection, transaction).ExecuteScalar());
                transaction.Rollback();
            }
            Assert.Equal(1, StandIn.Scalar("SELECT COUNT(*) FROM H7b"));
        }

        [Fact]
        public void DBAdapterUpdateRefusesAMissingTableOrCommandAndPassesOnTheConnectionsError()
        {
            // A null table or a null insert command is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new SQLHelper().DBAdapterUpdate(null, new SqlCommand(), null, null));
            Assert.Throws<ArgumentNullException>(() => new SQLHelper().DBAdapterUpdate(new DataTable(), null, null, null));

            // The unreachable string is set only while constructing, so the helper keeps it, and
            // the connection failure comes back as a plain Exception.
            string configured = SQLHelper.SQLConnectionString;
            SQLHelper.SQLConnectionString = StandIn.Unreachable;
            var helper = new SQLHelper();
            SQLHelper.SQLConnectionString = configured;
            Assert.Throws<Exception>(() => helper.DBAdapterUpdate(new DataTable(), new SqlCommand(), null, null));
        }
    }
}
