/*
 * Exercises DataAccessBase: static paging selects, command-based selects, non-queries and scalars,
 * and UpdateData. UpdateData saves a changed DataTable through commands that a subclass fills in
 * OnGeneratingCommand, and how a failed save ends depends on its ConflictModel and transaction
 * setup. The assertions take StandIn.CreateTable(name, n) to hold Ids 1 to n, Name "Name" plus the
 * Id, and Amount ten times the Id.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using NordeZo.PublicControl;
using Services.PUBLIC;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Runs one at a time with the other Database tests, because one test here swaps the static
    /// Connecter.connectString.
    /// </summary>
    [Collection("Database")]
    public class DataAccessBaseTests
    {
        /// <summary>A data access class as callers write them: it fills the save commands of its table.</summary>
        private class Saver : DataAccessBase
        {
            private readonly string table;

            public Saver(string table, bool isAutonomy, ConflictModel conflictModel, SqlConnection conn, SqlTransaction tran, DataTable dt)
                : base(isAutonomy, conflictModel, conn, tran, dt)
            {
                this.table = table;
            }

            /// <summary>
            /// Each command the base asks for is passed with its type to StandIn.SaveCommand for
            /// this subclass's table.
            /// </summary>
            protected override void OnGeneratingCommand(string commandType, SqlCommand command)
            {
                StandIn.SaveCommand(command, commandType, table);
            }
        }

        private static SelectPaginationParameter Page(string table, int index, int size, string condition)
        {
            return new SelectPaginationParameter
            {
                StrTableName = table, StrSelectField = "Id, Name", StrOrderField = "Id",
                IntPageIndex = index, IntPageSize = size, StrSqlSelectCondition = condition,
            };
        }

        /// <summary>
        /// Ordering by Id makes Rows[k] hold Id k + 1, which the tests index into, and the result
        /// table is named after the source table.
        /// </summary>
        private static DataTable Load(string table)
        {
            return new DataAccessBase().SelectDataSet(new SqlCommand("SELECT Id, Name, Amount FROM " + table + " ORDER BY Id"), new[] { table }).Tables[table];
        }

        [Fact]
        public void SelectDataSetWithoutPaginationAddsTheAnd()
        {
            StandIn.CreateTable("D1", 5);
            SelectPaginationParameter parameter = Page("D1", 0, 0, "Id > 3");
            parameter.IsNotPagination = true;

            // Filtering five rows by Id > 3 leaves 4 and 5. The condition works without a leading
            // WHERE or AND, and also with AND, as the next call shows.
            Assert.Equal(new[] { 4, 5 }, StandIn.Ids(DataAccessBase.SelectDataSet(parameter).Tables["D1"]));
            parameter.StrSqlSelectCondition = "AND(Id < 2)";
            Assert.Equal(new[] { 1 }, StandIn.Ids(DataAccessBase.SelectDataSet(parameter).Tables["D1"]));
        }

        [Fact]
        public void SelectPaginationPagesFallsBackAndAnswersEmptyOrMissingTables()
        {
            StandIn.CreateTable("D2", 5);
            // Page 2 of size 2 over Ids 1 to 5 is Ids 3 and 4. The total of 5 comes back as text
            // both in SelectRowCount and in the first row's RowError.
            DataSet page = DataAccessBase.SelectDataSet(Page("D2", 2, 2, "WHERE Amount > 0"));
            Assert.Equal(new[] { 3, 4 }, StandIn.Ids(page.Tables["D2"]));
            Assert.Equal("5", page.ExtendedProperties["SelectRowCount"]);
            Assert.Equal("5", page.Tables["D2"].Rows[0].RowError);

            // Index 9 is past the three pages of size 2, so the last page, holding only Id 5, is
            // returned. A null condition is accepted.
            Assert.Equal(new[] { 5 }, StandIn.Ids(DataAccessBase.SelectPagination(Page("D2", 9, 2, null)).Tables["D2"]));
            Assert.Equal(0, DataAccessBase.SelectPagination(Page("D2", 1, 2, "AND(Id > 9)")).Tables["D2"].Rows.Count);
            Assert.Equal("表名不能为空", Assert.Throws<Exception>(() => DataAccessBase.SelectPagination(Page(null, 1, 2, null))).Message);
        }

        [Fact]
        public void SelectPaginationByArgumentsReturnsThatPage()
        {
            StandIn.CreateTable("D3", 5);

            // The arguments run table, page size, page index, order type, order field, select
            // fields and condition. Amount > 10 keeps Ids 2 to 5, order type 1 sorts them 5, 4, 3,
            // 2, and page 2 of size 2 is 3, 2.
            DataSet page = DataAccessBase.SelectPagination("D3", 2, 2, 1, "Id", "Id, Name", "Amount > 10", 0);

            Assert.Equal(new[] { 3, 2 }, StandIn.Ids(page.Tables["D3"]));
            // Page size 1 at index 2, ascending over Ids 4 and 5, gives only 5.
            Assert.Equal(new[] { 5 }, StandIn.Ids(DataAccessBase.SelectPagination("D3", 1, 2, 0, "Id", "Id", "AND(Id > 3)", 0).Tables["D3"]));
        }

        [Fact]
        public void SelectDataSetFillsTheNamedTablesOfACommand()
        {
            StandIn.CreateTable("D5", 3);
            var command = new SqlCommand("SELECT Id FROM D5 WHERE Id = @Id; SELECT Id FROM D5 WHERE Id > @Id");
            command.Parameters.AddWithValue("@Id", 2);

            DataSet data = new DataAccessBase().SelectDataSet(command, new[] { "Two", "Rest" });

            Assert.Equal(new[] { 2 }, StandIn.Ids(data.Tables["Two"]));
            Assert.Equal(new[] { 3 }, StandIn.Ids(data.Tables["Rest"]));
        }

        [Fact]
        public void SelectNonQueryAndSelectScalarRunCommands()
        {
            StandIn.CreateTable("D6", 3);
            var update = new SqlCommand("UPDATE D6 SET Amount = Amount + @Step");
            update.Parameters.AddWithValue("@Step", 1);

            Assert.Equal(3, new DataAccessBase().SelectNonQuery(update));
            // Adding 1 to the Amounts 10, 20 and 30 makes the sum 63.
            Assert.Equal(63, new DataAccessBase().SelectScalar(new SqlCommand("SELECT SUM(Amount) FROM D6")));
            using (SqlConnection connection = Connecter.CreateConnection())
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                // The instance is built on the caller's open connection and transaction, so the
                // rollback undoes the delete that counted 3.
                var callers = new DataAccessBase(false, ConflictModel.RollBack, connection, transaction, null);
                Assert.Equal(3, callers.SelectNonQuery(new SqlCommand("DELETE FROM D6", connection, transaction)));
                transaction.Rollback();
            }
        }

        [Fact]
        public void UpdateDataContinueMarksTheFailingRowAndSavesTheRest()
        {
            StandIn.CreateTable("D7", 3);
            DataTable table = Load("D7");
            table.Rows[1]["Name"] = "gone meanwhile";
            table.Rows.Add(4, "new", 40);
            StandIn.Scalar("DELETE FROM D7 WHERE Id = 2");
            // The row with Id 2 was edited but deleted from the database meanwhile, so its update
            // matches nothing. Under Continue, UpdateData returns false, sets that row's RowError
            // and still inserts Id 4.
            var saver = new Saver("D7", true, ConflictModel.Continue, null, null, table);

            Assert.False(saver.UpdateData());

            Assert.NotEqual("", table.Rows[1].RowError);
            Assert.Equal(1, StandIn.Scalar("SELECT COUNT(*) FROM D7 WHERE Id = 4"));
        }

        [Fact]
        public void UpdateDataRollBackUndoesEverythingAndThrows()
        {
            StandIn.CreateTable("D7b", 3);
            DataTable table = Load("D7b");
            table.Rows[0]["Name"] = "saved first";
            table.Rows[2]["Name"] = "gone meanwhile";
            StandIn.Scalar("DELETE FROM D7b WHERE Id = 3");

            // Id 1 saves before Id 3, which is gone, fails. Under RollBack the whole save is
            // undone and DBConcurrencyException surfaces, so Id 1 keeps Name1.
            Assert.Throws<DBConcurrencyException>(() => new Saver("D7b", true, ConflictModel.RollBack, null, null, table).UpdateData());

            Assert.Equal("Name1", StandIn.Scalar("SELECT Name FROM D7b WHERE Id = 1"));

            // The unreachable string is set only while constructing and is restored at once.
            // UpdateData still fails with SqlException, so the instance keeps the connection
            // settings it was built with.
            string configured = Connecter.connectString;
            Connecter.connectString = StandIn.Unreachable;
            var unreachable = new Saver("D7b", true, ConflictModel.RollBack, null, null, table);
            Connecter.connectString = configured;
            Assert.Throws<SqlException>(() => unreachable.UpdateData());
        }

        [Fact]
        public void UpdateDataInTheCallersTransactionGoesWithIt()
        {
            StandIn.CreateTable("D7c", 2);
            DataTable table = Load("D7c");
            table.Rows[0].Delete();
            using (SqlConnection connection = Connecter.CreateConnection())
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                // Saved in the caller's transaction, the delete is visible inside it (1 row) and
                // is undone by its rollback (2 rows).
                Assert.True(new Saver("D7c", false, ConflictModel.RollBack, connection, transaction, table).UpdateData());
                Assert.Equal(1, (int)new SqlCommand("SELECT COUNT(*) FROM D7c", connection, transaction).ExecuteScalar());
                transaction.Rollback();
            }
            Assert.Equal(2, StandIn.Scalar("SELECT COUNT(*) FROM D7c"));
        }
    }
}
