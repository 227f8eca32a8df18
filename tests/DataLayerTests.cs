/*
 * Exercises SqlDBHelper.DataLayer against the SQLite-backed server in stubs/sqlserver. Each test
 * first builds its own table of two fixed rows through del_update. It then checks what filltbl,
 * schema, datadd and the stored-procedure helpers return, including the null, false or exception
 * each gives for an unknown table or procedure. Table names differ per test because every CREATE
 * is asserted to succeed against one shared database file.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SqlDBHelper;
using Xunit;

namespace Tests
{
    // Needs the SQL Server stand-in (stubs/sqlserver) on 127.0.0.1,14330, as the README's test command starts it.
    public class DataLayerTests
    {
        private DataLayer dataLayer = new DataLayer();

        /// <summary>
        /// The second row leaves every nullable column null to test DBNull handling, and 5000000000
        /// in big exceeds the int range.
        /// </summary>
        private void CreateCustomers(string table)
        {
            Assert.True(dataLayer.del_update("CREATE TABLE " + table + " (id INTEGER PRIMARY KEY, name nvarchar(50) NOT NULL, city nvarchar(50), visits int, balance float, active bit, big bigint)"));
            Assert.True(dataLayer.del_update("INSERT INTO " + table + " (name, city, visits, balance, active, big) VALUES ('Asha', 'Jaipur', 3, 12.5, 1, 5000000000), ('Ravi', NULL, NULL, NULL, 0, NULL)"));
        }

        [Fact]
        public void ConnectionStringFromConfig()
        {
            // The expected text must match the configured connection string exactly, key order
            // included.
            Assert.Equal("Data Source=127.0.0.1,14330;Initial Catalog=main;User ID=sa;Password=stand-in", DataLayer.GETCONNECTIONSTRING());
        }

        [Fact]
        public void FillTableAndBadQuery()
        {
            CreateCustomers("FillCustomers");
            DataTable dt = dataLayer.filltbl("select * from FillCustomers order by id");
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal("Asha", dt.Rows[0]["name"]);
            // visits arrives as int because the server reports it as a 4-byte integer, while big
            // (bigint) stays long.
            Assert.Equal(3, dt.Rows[0]["visits"]);
            Assert.Equal(12.5, dt.Rows[0]["balance"]);
            Assert.Equal(true, dt.Rows[0]["active"]);
            Assert.Equal(5000000000L, dt.Rows[0]["big"]);
            Assert.Equal(DBNull.Value, dt.Rows[1]["city"]);
            Assert.Equal(DBNull.Value, dt.Rows[1]["visits"]);
            // A failing query makes filltbl return null rather than throw.
            Assert.Null(dataLayer.filltbl("select * from NoSuchTable"));
        }

        [Fact]
        public void UpdateSeenLaterAndBadStatement()
        {
            CreateCustomers("UpdateCustomers");
            Assert.True(dataLayer.del_update("UPDATE UpdateCustomers SET city = 'Ajmer' WHERE name = 'Ravi'"));
            // Reading back through a separate filltbl call checks that the update is visible to a
            // later query.
            Assert.Equal("Ajmer", dataLayer.filltbl("select city from UpdateCustomers where name = 'Ravi'").Rows[0][0]);
            Assert.False(dataLayer.del_update("UPDATE NoSuchTable SET x = 1"));
        }

        [Fact]
        public void SchemaOfTableAndUnknownTable()
        {
            CreateCustomers("SchemaCustomers");
            DataTable dt = dataLayer.schema("SchemaCustomers");
            // schema gives the table's columns with no rows. The types checked next follow the
            // server's mapping: INTEGER key to int, float to double, bit to bool, bigint to long.
            Assert.Equal(0, dt.Rows.Count);
            Assert.Equal(new[] { "id", "name", "city", "visits", "balance", "active", "big" }, new[] { dt.Columns[0].ColumnName, dt.Columns[1].ColumnName, dt.Columns[2].ColumnName, dt.Columns[3].ColumnName, dt.Columns[4].ColumnName, dt.Columns[5].ColumnName, dt.Columns[6].ColumnName });
            Assert.Equal(new[] { typeof(int), typeof(string), typeof(string), typeof(int), typeof(double), typeof(bool), typeof(long) }, new[] { dt.Columns[0].DataType, dt.Columns[1].DataType, dt.Columns[2].DataType, dt.Columns[3].DataType, dt.Columns[4].DataType, dt.Columns[5].DataType, dt.Columns[6].DataType });
            Assert.Null(dataLayer.schema("NoSuchTable"));
        }

        [Fact]
        public void AddRowsAndUnknownTable()
        {
            CreateCustomers("AddCustomers");
            DataTable dt = dataLayer.schema("AddCustomers");
            // The id cell is null, so the INTEGER PRIMARY KEY assigns 3 and 4 after the two seeded
            // rows, as the id check below expects.
            dt.Rows.Add(null, "Meera", "Udaipur", 7, 1.25, true, 9L);
            dt.Rows.Add(null, "John O'Neil", null, null, null, false, null);
            // The two-part bracketed name must still reach the table; a quote inside a value, as
            // in the row above, must survive the insert.
            Assert.True(dataLayer.datadd(dt, "[main].[AddCustomers]"));
            DataTable rows = dataLayer.filltbl("select id, name, city, visits from AddCustomers order by id");
            Assert.Equal(4, rows.Rows.Count);
            Assert.Equal("Meera", rows.Rows[2]["name"]);
            Assert.Equal(7, rows.Rows[2]["visits"]);
            Assert.Equal(3, rows.Rows[2]["id"]);
            Assert.Equal("John O'Neil", rows.Rows[3]["name"]);
            Assert.False(dataLayer.datadd(dt, "NoSuchTable"));
        }

        [Fact]
        public void StoredProcedureThroughEachForm()
        {
            CreateCustomers("ProcCustomers");
            // The server saves procedures under the name without the dbo prefix, so later calls by
            // the bare name find it.
            Assert.True(dataLayer.del_update("CREATE PROCEDURE dbo.CustomersFrom @city nvarchar(50), @visits int AS SELECT name, visits FROM ProcCustomers WHERE city = @city AND visits >= @visits"));
            Assert.True(dataLayer.del_update("CREATE PROCEDURE MoveCustomers @from nvarchar(50), @to nvarchar(50) AS UPDATE ProcCustomers SET city = @to WHERE city = @from"));
            Assert.True(dataLayer.del_update("CREATE PROCEDURE AllCustomers AS SELECT count(*) AS total FROM ProcCustomers; SELECT name FROM ProcCustomers ORDER BY id"));

            // Each call passes the parameter names as one comma-separated string, followed by the
            // values in that order.
            Assert.Equal("Asha", dataLayer.ExecuteDataTable("CustomersFrom", "@city,@visits", "Jaipur", 2).Rows[0]["name"]);
            DataSet ds = dataLayer.ExecuteDataset("CustomersFrom", "@city,@visits", "Jaipur", 3);
            Assert.Equal(3, ds.Tables[0].Rows[0]["visits"]);
            Assert.Equal("Asha", dataLayer.ExecuteScalar("CustomersFrom", "@city,@visits", "Jaipur", 1));
            using (SqlDataReader reader = dataLayer.ExecuteReader("CustomersFrom", "@city,@visits", "Jaipur", 1))
            {
                Assert.True(reader.Read());
                Assert.Equal("Asha", reader.GetString(0));
                Assert.False(reader.Read());
            }
            // Only Asha is in Jaipur, so exactly one row is affected.
            Assert.Equal(1, dataLayer.ExecuteNonQuery("MoveCustomers", "@from,@to", "Jaipur", "Kota"));
            Assert.Equal("Kota", dataLayer.filltbl("select city from ProcCustomers where name = 'Asha'").Rows[0][0]);

            // AllCustomers yields two result sets; ExecuteDataTable is checked against the first
            // and ExecuteDataset against the second.
            DataTable all = dataLayer.ExecuteDataTable("AllCustomers");
            Assert.Equal(2, all.Rows[0]["total"]);
            Assert.Equal(2, dataLayer.ExecuteDataset("AllCustomers", "", new object[0]).Tables[1].Rows.Count);
            // An unknown procedure gives null from ExecuteDataTable but a SqlException from
            // ExecuteNonQuery.
            Assert.Null(dataLayer.ExecuteDataTable("NoSuchProcedure"));
            Assert.Throws<SqlException>(() => dataLayer.ExecuteNonQuery("NoSuchProcedure", "@a", 1));
        }
    }
}
