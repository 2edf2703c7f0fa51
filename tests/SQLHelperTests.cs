using System;
using System.Data;
using System.Data.SqlClient;
using DBUtility;
using Xunit;

namespace BackEnd.Tests
{
    public class SQLHelperTests
    {
        [Fact]
        public void DBAdapterUpdateRefusesAMissingTableOrCommand()
        {
            Assert.Throws<ArgumentNullException>(() => new SQLHelper().DBAdapterUpdate(null, new SqlCommand(), null, null));
            Assert.Throws<ArgumentNullException>(() => new SQLHelper().DBAdapterUpdate(new DataTable(), null, null, null));
        }
    }
}
