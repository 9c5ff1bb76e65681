/*
 * Each test first deletes or seeds the rows it reads and then checks the result. It checks through
 * the Db helper or through the text that PageHost.Current returns for a Jobs.ashx request. The
 * temp-data test depends on a name being inserted once and then updated. The tempdb test depends
 * on a dropped table being looked up by name in sysobjects.
 */
using System;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.MachineList;
using Xunit;

namespace Pridavex.Tests
{
    /// <summary>
    /// 002's DatabaseUtilities (temp data, the country of an address) and the machine list's temporary tables
    /// against the database stand-in.
    /// </summary>
    public class DatabaseTests
    {
        [Fact]
        public void InsertOrUpdateTempDataInsertsThenUpdatesCutTo4000Characters()
        {
            // Clearing the name first makes the next call a fresh insert, so the test gives the
            // same result on a rerun.
            Db.Execute("DELETE FROM tempData WHERE tempName = 'checkDelete-test'");

            // The call returns true when it inserts a new name and false when it updates an
            // existing one.
            Assert.True(DatabaseUtilities.InsertOrUpdateTempData("checkDelete-test", "first", TimeSpan.FromDays(1)));
            Assert.False(DatabaseUtilities.InsertOrUpdateTempData("checkDelete-test", new string('u', 4100), TimeSpan.FromDays(1)));

            // The 4100-character value is stored cut to its first 4000 characters.
            Assert.Equal(new[] { new string('u', 4000) }, DatabaseUtilities.GetTempData("checkDelete-test").ToArray());
            // Still one row after both calls, so the update replaced the value and did not add a
            // second row.
            Assert.Equal(1, DatabaseUtilities.CountTempData("checkDelete-test"));
        }

        [Fact]
        public void DropTableDropsAnExistingTempdbTableAndIgnoresAMissingOne()
        {
            string name = "machCheck_" + Guid.NewGuid().ToString("N");
            Db.Execute("CREATE TABLE tempdb.dbo." + name + " (agentGuid numeric(26,0))");

            FilteredTableGenerator.DropTable("tempdb.dbo." + name);
            // By now the table is gone, so this call must pass without throwing.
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
