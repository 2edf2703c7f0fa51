/*
 * Checks that Connecter and SQLHelper build connections from the configured string, that
 * GetConnection shares one instance per thread until it is opened, and that a connection made from
 * a string opens.
 */
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using DBUtility;
using NordeZo.PublicControl;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("Database")]
    public class ConnecterTests
    {
        [Fact]
        public void ConnectionsAreBuiltFromTheConfiguredString()
        {
            Assert.Equal(StandIn.ConnectionString, Connecter.GetConnectString());
            Assert.Equal(StandIn.ConnectionString, new SQLHelper().GetSqlConnection().ConnectionString);
            Assert.Equal("", Connecter.GetSeaConnection().ConnectionString);

            SqlConnection shared = Connecter.GetConnection();
            // One thread gets the same object back on each call, while another thread gets its
            // own.
            Assert.Same(shared, Connecter.GetConnection());
            SqlConnection otherThreads = null;
            var thread = new Thread(() => otherThreads = Connecter.GetConnection());
            thread.Start();
            thread.Join();
            Assert.NotSame(shared, otherThreads);
            // After the shared one is opened, the next call returns a new instance.
            shared.Open();
            SqlConnection second = Connecter.GetConnection();
            Assert.NotSame(shared, second);
            shared.Close();

            using (SqlConnection own = Connecter.CreateConnection(Connecter.CreateConnection().ConnectionString))
            {
                own.Open();
                Assert.Equal(ConnectionState.Open, own.State);
            }
        }
    }
}
