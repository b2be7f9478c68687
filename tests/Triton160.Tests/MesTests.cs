using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.MES;
using Torrozo.Core.MES.JC;
using Torrozo.Core.MES.SELDELIN;
using Xunit;

namespace Triton160.Tests
{
    [Collection("MES")]
    public class JCFabAutoTests
    {
        [Fact]
        public void GetRecipeByLot_TwoLots_GivesTheFirstLotsRecipe_AndANextBatchItsOwn()
        {
            var jc = new JCFabAuto();
            // With two lots the first lot's recipe is returned (LOT-C003 gives Ash02), and the
            // next batch gets its own recipe rather than the earlier one.
            Assert.Equal("Ash02", jc.GetRecipeByLot(new List<string> { "LOT-C003", "LOT-A001" }));
            Assert.Equal("Clean01", jc.GetRecipeByLot(new List<string> { "LOT-B002" }));
        }

        [Fact]
        public void CheckIn_SendsLotsComponentsAndTags_ThenCheckOutClosesThatBatch()
        {
            var jc = new JCFabAuto { m_userId = "OP 01+A", m_lotList = new List<string> { "LOT-A001", "LOT-B002" } };
            // The lookup comes before CheckIn, and the check-in then carries the first lot's
            // recipe, Clean01.
            jc.GetRecipeByLot(jc.m_lotList);

            Assert.True(jc.CheckIn());
            var checkIn = TestEnv.Saved("checkin").Last();
            Assert.Equal("LOT-A001,LOT-B002", (string)checkIn["sLots"]);
            // Components of every lot are joined in lot order: two from LOT-A001, then one from
            // LOT-B002.
            Assert.Equal("A001-01,A001-02,B002-01", (string)checkIn["sComponents"]);
            Assert.Equal("T1,T2", (string)checkIn["sLotTags"]);
            Assert.Equal("Clean01", (string)checkIn["recipe"]);
            // The space and plus in the user ID must come through unchanged.
            Assert.Equal("OP 01+A", (string)checkIn["userID"]);

            Assert.True(jc.CheckOut());
            var checkOut = TestEnv.Saved("checkout").Last();
            // Check-out closes the batch that check-in opened. The user key is spelt "userID" on
            // check-in but "userId" on check-out.
            Assert.Equal((string)checkIn["batchID"], (string)checkOut["batchID"]);
            Assert.Equal("OP 01+A", (string)checkOut["userId"]);
            // A batch closes only once, so a second check-out fails.
            Assert.False(jc.CheckOut());
        }

        [Fact]
        public void Failures_GiveAnEmptyRecipeAndAFalseCheckIn()
        {
            // An unknown lot gives an empty string, not null.
            Assert.Equal(string.Empty, new JCFabAuto().GetRecipeByLot(new List<string> { "LOT-UNKNOWN" }));
            var unknown = new JCFabAuto { m_userId = "OP01", m_lotList = new List<string> { "LOT-UNKNOWN" } };
            Assert.False(unknown.CheckIn());

            // With no server the same calls give empty or false instead of throwing.
            TestEnv.WithoutServer(() =>
            {
                var jc = new JCFabAuto { m_userId = "OP01", m_lotList = new List<string> { "LOT-A001" } };
                Assert.Equal(string.Empty, jc.GetRecipeByLot(jc.m_lotList));
                Assert.False(jc.CheckIn());
                Assert.False(jc.CheckOut());
            });
        }

        [Fact]
        public void SelectFab_GivesTheFabsClient_AndNullWithoutMes()
        {
            Assert.IsType<JCFabAuto>(tnt.SelectFab(Fab.JC));
            Assert.IsType<SELDELINFabAuto>(tnt.SelectFab(Fab.SELDELIN));
            Assert.Null(tnt.SelectFab(Fab.None));
        }
    }

    [Collection("MES")]
    public class SELDELINFabAutoTests
    {
        public SELDELINFabAutoTests() => TestEnv.Init();

        private static string WebApi => Torrozo.Core.RT.SCCore.SC.GetSCString("System_SELDELINWebapi").Value;

        [Fact]
        public void GetRecipeByMultipleLot_GivesARecipeForEachKnownLot()
        {
            var lots = new List<string> { "LOT-A001", "LOT-C003", "LOT-NONE" };
            var result = new SELDELINFabAuto().GetRecipeByMultipleLot(lots, "T160-01", "Triton160", WebApi);

            // LOT-NONE is dropped rather than given an empty entry, and the results keep the order
            // of the lots.
            Assert.Equal(new[] { "Clean01", "Ash02" }, result.Data.Select(x => x.RecipeName));
            Assert.Equal(3, result.Data[1].ComponentQty);
        }

        [Fact]
        public void GetRecipeByMultipleLot_WithoutServer_GivesNull()
        {
            var lots = new List<string> { "LOT-A001" };
            var fab = new SELDELINFabAuto();
            // Nothing listens on port 1, so the call fails, and it gives null rather than
            // throwing.
            TestEnv.WithoutServer(() => Assert.Null(fab.GetRecipeByMultipleLot(lots, "T160-01", "Triton160", "http://127.0.0.1:1")));
        }

        [Fact]
        public void SaveMachineErrorRecord_SendsEachRecord()
        {
            // The Guid-tagged message picks out this test's records from everything the server has
            // saved.
            var message = "E-" + Guid.NewGuid();
            Assert.True(new SELDELINFabAuto().SaveMachineErrorRecord(new List<RequestMachineErrorRecord>
            {
                new RequestMachineErrorRecord { LotId = "LOT-A001", RecipeName = "Clean01", ErrorMessage = message },
                new RequestMachineErrorRecord { LotId = "LOT-B002", RecipeName = "Clean01", ErrorMessage = message },
            }));

            var saved = TestEnv.Saved("error").Where(x => (string)x["ErrorMessage"] == message);
            Assert.Equal(new[] { "LOT-A001", "LOT-B002" }, saved.Select(x => (string)x["LotId"]));
        }

        [Theory]
        [InlineData(1, "空闲", "黄色")]
        [InlineData(3, "报警", "红色")]
        [InlineData(2, "运行", "绿色")]
        public void SaveMachineStatusRecord_SendsStatusAndColour(int state, string status, string colour)
        {
            // Counting first lets each theory case see exactly its own record.
            var before = TestEnv.Saved("status").Count;
            Assert.True(new SELDELINFabAuto().SaveMachineStatusRecord(state));

            var saved = TestEnv.Saved("status");
            Assert.Equal(before + 1, saved.Count);
            Assert.Equal(status, (string)saved.Last()["Status"]);
            Assert.Equal(colour, (string)saved.Last()["ColorName"]);
            // The machine number is not an argument, so it comes from the client's own setting.
            Assert.Equal("T160-01", (string)saved.Last()["MachineNumber"]);
        }
    }
}
