/*
 * Builds and fills an ExampleOrders table through SQLHelper, then reads one page of it with
 * DataAccessBase.SelectDataSet. It prints the page's rows and its SelectRowCount extended
 * property, then writes one operation-log line and prints what LogWriter returns.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DBUtility;
using NordeZo.PublicControl;
using Services.PUBLIC;

namespace Example
{
    /// <summary>
    /// A caller of the library: it makes a few orders, reads a page of them and writes an operation-log line.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            var helper = new SQLHelper();
            // Dropping the table first lets the example run again on the same database; otherwise
            // the CREATE below would meet the table left by the last run.
            helper.ExecuteNonQuery(new SqlCommand("DROP TABLE IF EXISTS ExampleOrders"));
            helper.ExecuteNonQuery(new SqlCommand("CREATE TABLE ExampleOrders (OrderNo INT PRIMARY KEY, Customer NVARCHAR(50), Amount INT)"));
            string[] customers = { "北京贸易", "Shanghai Trading", "广州物流", "Tianjin Port", "深圳电子" };
            for (int i = 0; i < customers.Length; i++)
            {
                var insert = new SqlCommand("INSERT INTO ExampleOrders (OrderNo, Customer, Amount) VALUES (@OrderNo, @Customer, @Amount)");
                // Order i gets number 1001 + i and amount (i + 1) * 250, so the rows run from
                // 1001/250 to 1005/1250 and every one passes the Amount >= 250 condition below.
                insert.Parameters.AddWithValue("@OrderNo", 1001 + i);
                insert.Parameters.AddWithValue("@Customer", customers[i]);
                insert.Parameters.AddWithValue("@Amount", (i + 1) * 250);
                helper.ExecuteNonQuery(insert);
            }

            DataSet page = DataAccessBase.SelectDataSet(new SelectPaginationParameter
            {
                StrTableName = "ExampleOrders",
                StrSelectField = "OrderNo, Customer, Amount",
                StrSqlSelectCondition = "Amount >= 250",
                StrOrderField = "OrderNo",
                IntOrderType = 0,
                IntPageIndex = 2,
                IntPageSize = 2,
            });
            // DataSet.Tables gives null for a name it does not hold, so this loop needs the page's
            // table to be named ExampleOrders; StrDsTablename is left unset above.
            foreach (DataRow row in page.Tables["ExampleOrders"].Rows)
            {
                Console.WriteLine("{0}  {1}  {2}", row["OrderNo"], row["Customer"], row["Amount"]);
            }
            Console.WriteLine("SelectRowCount: " + page.ExtendedProperties["SelectRowCount"]);

            Console.WriteLine("Log written: " + LogWriter.OprationLogWrite("read page 2 of ExampleOrders", "example", "C01", "S01"));
        }
    }
}
