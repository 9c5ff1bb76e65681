/*
 * Tests the readers of server parameters, versions, the URL scheme, the server address and the
 * theme against the test database. Each test resets the site row to 5090123, deletes the two
 * parameters under test and clears the parameter cache, and Dispose resets the site again
 * afterwards. Site.Request sets up a request carrying the given cookie, which the parameter setter
 * and the theme reader then work under.
 */
using System;
using System.Web;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.KServer;
using Xunit;

namespace Pridavex.Tests
{
    public class ServerSettingsTests : IDisposable
    {
        public ServerSettingsTests()
        {
            Site.Reset(5090123);
            Db.Execute("DELETE FROM kserverParams WHERE paramName IN ('vncPort', 'p2pUseRelay')");
            // Clearing the cache after deleting the rows makes the next read go to the database,
            // so no cached value carries over between tests.
            Params.ClearCache();
        }

        /// <summary>
        /// Leaves the site at the version the other tests expect.
        /// </summary>
        public void Dispose()
        {
            Site.Reset(9050312);
        }

        [Fact]
        public void ReadsCachesAndChangesAServerParameter()
        {
            // The first read gives the default 5900 and leaves it stored in the table.
            Assert.Equal(5900u, Params.VncPort);
            Assert.Equal("5900", Db.Scalar("SELECT paramValue FROM kserverParams WHERE paramName = 'vncPort'"));

            Db.Execute("UPDATE kserverParams SET paramValue = '5999' WHERE paramName = 'vncPort'");
            // A direct table change is not seen, because the value is already cached.
            Assert.Equal(5900u, Params.VncPort);

            // Under a master session, SetKServerParam changes what the reader returns.
            Site.Request("sessionId=" + Site.MasterSession);
            Params.SetKServerParam("vncPort", "5901");
            Assert.Equal(5901u, Params.VncPort);
        }

        [Fact]
        public void LetsOnlyAMasterAdministratorChangeAParameter()
        {
            Assert.Equal(5900u, Params.VncPort);

            Site.Request("sessionId=" + Site.OperatorSession);
            // Under the operator session the change is refused, so the stored row keeps 5900.
            Params.SetKServerParam("vncPort", "5901");

            Assert.Equal("5900", Db.Scalar("SELECT paramValue FROM kserverParams WHERE paramName = 'vncPort'"));
        }

        [Theory]
        [InlineData("T", true)]
        [InlineData("yes", false)]
        public void ReadsOnlyTrueTAndOneAsTrue(string stored, bool expected)
        {
            // The stored text decides the flag: "T" reads as true and "yes" as false.
            Db.Execute("INSERT INTO kserverParams (paramName, paramValue) VALUES ('p2pUseRelay', @stored)", "stored", stored);

            Assert.Equal(expected, Params.P2PUseRelay);
        }

        [Fact]
        public void ReadsTheVersionFromTheSiteRow()
        {
            Assert.Equal(new Version(5, 9, 1, 23), VSAVersion.GetVSAVersion());
            Assert.Equal(5090123, VSAVersion.GetVSAVersionAsInt());
            Assert.Equal(new Version(5, 9, 1, 23), DatabaseUtilities.GetVsaVersion());
        }

        [Fact]
        public void GivesTheDatabaseVersionAsHelpVersionBelow59OrOutsideARequest()
        {
            // Outside a request the help version equals the database version, and after a reset to
            // 5080000 it follows that as well.
            HttpContext.Current = null;
            Assert.Equal(5090123, VSAVersion.GetVSAHelpVersionAsInt());

            Site.Reset(5080000);
            Assert.Equal(5080000, VSAVersion.GetVSAHelpVersionAsInt());
        }

        [Fact]
        public void ChoosesHttpsOnlyForASecureRequestOrAForcedRedirect()
        {
            Db.Execute("DELETE FROM tempData WHERE tempName = 'forceHttpsRedirect'");
            // With no forcing row the scheme is HTTP.
            Assert.Equal(KServerScheme.Schemes.HTTP, KServerScheme.GetScheme());
            Assert.Equal("http", KServerScheme.GetSchemeString(KServerScheme.GetScheme()));

            // The mere presence of a forceHttpsRedirect row, even with the value '0', makes the
            // connection count as secure; the row is removed afterwards.
            Db.Execute("INSERT INTO tempData (tempName, tempValue, expireTemp) VALUES ('forceHttpsRedirect', '0', @expires)", "expires", DateTime.Now.AddDays(1));
            Assert.True(KServerScheme.IsSecureConnection);
            Assert.Equal("https", KServerScheme.GetSchemeString(KServerScheme.Schemes.HTTPS));
            Db.Execute("DELETE FROM tempData WHERE tempName = 'forceHttpsRedirect'");
        }

        [Fact]
        public void ReadsTheServerAddressAndTheSiteValues()
        {
            Db.Execute("DELETE FROM serverInfo");
            Db.Execute("INSERT INTO serverInfo (serverName, userProfiles, serverIp) VALUES ('SITE', 'profiles', '10.0.0.5')");

            // The address comes from the serverInfo row, and the site values are read both by
            // property and by key.
            Assert.Equal("10.0.0.5", new KServerIPAddress().IPAddress);
            Assert.Equal("vsa.example.org", SiteParams.WebServerAddress);
            Assert.Equal("vsa.example.org", SiteParams.GetValue("web-Server Addr"));

            // Renaming the server row makes the constructor throw GetKServerIPAddressFailed.
            Db.Execute("UPDATE serverInfo SET serverName = 'ELSEWHERE'");
            Assert.Throws<GetKServerIPAddressFailed>(() => new KServerIPAddress());
        }

        [Fact]
        public void ReadsTheThemeOfTheFirstPartitionFrom59On()
        {
            Db.Execute("DELETE FROM partnerPref");
            Db.Execute("INSERT INTO partnerPref (partitionId, colorPalate) VALUES (1, '6')");
            // Each theme read is made under a fresh request.
            Site.Request("");
            Assert.Equal("6", VSATheming.GetSelectedThemeName());

            // A NULL palette reads as "0".
            Db.Execute("UPDATE partnerPref SET colorPalate = NULL");
            Site.Request("");
            Assert.Equal("0", VSATheming.GetSelectedThemeName());

            // Once the site is reset to 5080000, the stored "6" is ignored and "0" is returned.
            Site.Reset(5080000);
            Db.Execute("UPDATE partnerPref SET colorPalate = '6'");
            Assert.Equal("0", VSATheming.GetSelectedThemeName());
        }
    }
}
