using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.MachineList;
using Xunit;

namespace Pridavex.Tests
{
    /// <summary>
    /// The project's database access (GenericClient, 002's DatabaseUtilities) against the database stand-in.
    /// </summary>
    public class DatabaseTests
    {
        public DatabaseTests()
        {
            Db.Execute("DELETE FROM errorLog WHERE description LIKE 'dbtest%'");
        }

        private static SqlCommand Insert(string description)
        {
            SqlCommand cmd = new SqlCommand("INSERT INTO errorLog (agentGuid, eventTime, description) VALUES (@agentGuid, @eventTime, @description)");
            cmd.Parameters.Add(new SqlParameter("agentGuid", "12345678901234567890123"));
            cmd.Parameters.Add(new SqlParameter("eventTime", new DateTime(2020, 5, 6, 7, 8, 9)));
            cmd.Parameters.Add(new SqlParameter("description", description));
            return cmd;
        }

        [Fact]
        public void GenericClientRunsParameterisedCommandsAndReusesTheirParameters()
        {
            SqlCommand insert = Insert("dbtest one");
            SqlParameter[] parameters = new SqlParameter[insert.Parameters.Count];
            insert.Parameters.CopyTo(parameters, 0);
            Assert.Equal(1, GenericClient.ExecuteNonQuery(insert));
            SqlCommand again = new SqlCommand(insert.CommandText);
            again.Parameters.AddRange(parameters);
            Assert.Equal(1, GenericClient.ExecuteNonQuery(again));

            SqlCommand count = new SqlCommand("SELECT COUNT(*) FROM errorLog WHERE description = @description");
            count.Parameters.Add(new SqlParameter("description", "dbtest one"));
            Assert.Equal(2, (int)GenericClient.ExecuteScalar(count));

            SqlCommand select = new SqlCommand("SELECT agentGuid, eventTime FROM errorLog WHERE description LIKE @pattern");
            select.Parameters.Add(new SqlParameter("pattern", "dbtest%"));
            DataTable table = GenericClient.ExecuteDataTable(select);
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal(12345678901234567890123m, table.Rows[0]["agentGuid"]);
            Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), table.Rows[0]["eventTime"]);

            List<string> read = new List<string>();
            GenericClient.ExecuteSql("SELECT description FROM errorLog WHERE description LIKE @pattern",
                new SqlParameter[] { new SqlParameter("pattern", "dbtest%") },
                delegate(SqlDataReader reader) { while (reader.Read()) read.Add(reader.GetString(0)); });
            Assert.Equal(new[] { "dbtest one", "dbtest one" }, read.ToArray());
        }

        [Fact]
        public void ErrorsSurfaceAsDBExceptionFromGenericClientAndSqlExceptionFromDatabaseUtilities()
        {
            DBException error = Assert.Throws<DBException>(() => GenericClient.ExecuteNonQuery(new SqlCommand("SELECT nothing FROM noSuchTable")));
            Assert.IsType<SqlException>(error.InnerException);
            Assert.Throws<SqlException>(() => DatabaseUtilities.ExecuteSql("SELECT nothing FROM noSuchTable"));
        }

        [Fact]
        public void DropTableDropsAnExistingTempdbTableAndIgnoresAMissingOne()
        {
            string name = "machCheck_" + Guid.NewGuid().ToString("N");
            Db.Execute("CREATE TABLE tempdb.dbo." + name + " (agentGuid numeric(26,0))");

            FilteredTableGenerator.DropTable("tempdb.dbo." + name);
            FilteredTableGenerator.DropTable("tempdb.dbo." + name);

            Assert.Equal(0, (int)Db.Scalar("SELECT COUNT(*) FROM tempdb.dbo.sysobjects WHERE name = @name", "name", name));
        }

        [Theory]
        [InlineData("203.0.113.9", "Testland")]
        [InlineData("198.51.100.1", "Siteland")]
        [InlineData("fe80::1", "")]
        public void CountryJobFindsTheAddressRangeOrTheSitesCountry(string ip, string country)
        {
            Db.Execute("DELETE FROM dlMaint; DELETE FROM siteParams");
            Db.Execute("INSERT INTO siteParams (serverName, VSAVersion, vsaCountry) VALUES ('SITE', 9050312, 'Siteland')");
            Db.Execute("INSERT INTO dlMaint (lowIp, highIp, fullN) VALUES (3405803776, 3405804031, 'Testland')");

            Assert.EndsWith("\ncountry=" + country + "\n", PageHost.Current.Request("GET", "Jobs.ashx?job=country&ip=" + ip, null));
        }
    }
}
