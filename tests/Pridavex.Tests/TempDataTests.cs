using System;
using System.Data;
using Pridavex.SB.ServerInclude;
using Pridavex.SB.VSAInterop.DBData;
using Xunit;

namespace Pridavex.Tests
{
    public class TempDataTests
    {
        [Fact]
        public void InsertTempDataWritesTheRowCutTo4000Characters()
        {
            Db.Execute("DELETE FROM tempData WHERE tempName = 'BUDR-Error-test'");
            DateTime expires = new DateTime(2012, 1, 2, 3, 4, 5);

            TempData.InsertTempData("BUDR-Error-test", new string('e', 4100), expires);

            DataTable rows = Db.Table("SELECT tempValue, expireTemp FROM tempData WHERE tempName = 'BUDR-Error-test'");
            Assert.Equal(1, rows.Rows.Count);
            Assert.Equal(new string('e', 4000), rows.Rows[0]["tempValue"]);
            Assert.Equal(expires, Convert.ToDateTime(rows.Rows[0]["expireTemp"]));
        }

        [Fact]
        public void InsertOrUpdateCutsOnBothPathsAndTheOtherFunctionsReadCountAndDelete()
        {
            DatabaseUtilities.DeleteTempData("checkDelete-test");

            Assert.True(DatabaseUtilities.InsertOrUpdateTempData("checkDelete-test", "first", TimeSpan.FromDays(1)));
            Assert.False(DatabaseUtilities.InsertOrUpdateTempData("checkDelete-test", new string('u', 4100), TimeSpan.FromDays(1)));

            Assert.Equal(new[] { new string('u', 4000) }, DatabaseUtilities.GetTempData("checkDelete-test").ToArray());
            Assert.Equal(1, DatabaseUtilities.CountTempData("checkDelete-test"));
            Assert.Equal(0, DatabaseUtilities.UpdateTempData("checkDelete-missing", "x", TimeSpan.FromDays(1)));
            Assert.Equal(1, DatabaseUtilities.DeleteTempData("checkDelete-test"));
            Assert.Equal(0, DatabaseUtilities.CountTempData("checkDelete-test"));
        }
    }
}
