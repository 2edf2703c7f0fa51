/*
 * Checks that LogWriter.OprationLogWrite adds one sysOperateLog row per call and, when given a
 * transaction, leaves that row to the transaction's outcome.
 */
using System.Data.SqlClient;
using DBUtility;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("Database")]
    public class LogWriterTests
    {
        /// <summary>
        /// Each test logs under its own user name so the counts stay apart.
        /// </summary>
        private static int LogCount(string user)
        {
            return (int)StandIn.Scalar("SELECT COUNT(*) FROM sysOperateLog WHERE Operate_User = @p0", user);
        }

        [Fact]
        public void OprationLogWriteAddsOneRowThroughTheProcedure()
        {
            Assert.True(LogWriter.OprationLogWrite("保存订单", "j8-user", "C01", "S01"));
            Assert.Equal(1, LogCount("j8-user"));
        }

        [Fact]
        public void OprationLogWriteInTheCallersTransactionGoesWithItsRollback()
        {
            using (var connection = new SqlConnection(SQLHelper.SQLConnectionString))
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                // The write reports true inside the transaction, yet after the rollback no row is
                // left.
                Assert.True(LogWriter.OprationLogWrite("删除订单", "j8-rollback", "C01", "S01", transaction));
                transaction.Rollback();
            }
            Assert.Equal(0, LogCount("j8-rollback"));
        }
    }
}
