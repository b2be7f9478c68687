/*
 * Drives the RT through its WCF clients, which WcfServiceManager creates from a service interface
 * and a service name. The tests use the invoke, query, recipe and account services. As with the
 * recipe tests, the constructor's Rt.Start returns the shared chamber to IDLE, and the "RT"
 * collection keeps these tests from running alongside the other RT tests.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using Torrozo.Core.MES;
using Torrozo.Core.MES.JC;
using Torrozo.Core.RT.Event;
using Torrozo.Core.WCF;
using Torrozo.Triton160.Common;
using Xunit;

namespace Triton160.Tests
{
    [Collection("RT")]
    public class ServiceTests
    {
        public ServiceTests() => Rt.Start();

        public static T Client<T>(string service) => WcfServiceManager.CreateClient<T>(service);

        [Fact]
        public void Vent_OverTheInvokeService_ChangesThePmStateThatGetDataShows()
        {
            // Pumps down first, so the vent that follows takes the chamber through VENT.
            Rt.PumpDown();
            var query = new QueryDataClient(Client<IQueryDataService>("QueryDataService"));
            var vented = false;

            Assert.True(Client<IInvokeService>("InvokeService").DoOperation(TritonOperation.StartVent.ToString()));
            // vented latches once VENT has been seen. Without it, the IDLE read before the vent
            // starts would end the wait at once.
            Assert.True(TestEnv.WaitFor(() =>
            {
                var state = (PMState)(int)query.GetData("PM.State");
                vented |= state == PMState.VENT;
                return vented && state == PMState.IDLE;
            }, 20000));
            var pressure = (Torrozo.Core.Common.DeviceData.AITPressureMeterData)query.GetData("Device.System.ChamberPressure");
            Assert.True(pressure.FeedBack >= 750000);
            // PollData returns values in the order of the names given: the state first, then the
            // Gp1Mfc device data.
            var polled = query.PollData(new List<string> { "PM.State", "Device.System.Gp1Mfc" });
            Assert.Equal((int)PMState.IDLE, polled[0]);
            Assert.Equal("Gp1Mfc", ((Torrozo.Core.Common.DeviceData.AITMfcData)polled[1]).DeviceName);

            EV.PostMessage("PM", EventEnum.DefaultAlarm, "alarm for the screen");
            // PM.LastEvent returns the alarm just posted. The reset that follows clears the alarm
            // so the next test starts IDLE.
            Assert.Equal("alarm for the screen", ((EventItem)query.GetData("PM.LastEvent")).Description);
            Rt.Reset();
        }

        [Fact]
        public void GetConfig_ReadsASetting_AndTheRecipeServiceListsTheRecipes()
        {
            var query = Client<IQueryDataService>("QueryDataService");
            Assert.Equal(600.0, query.GetConfig("System_PumpTimeLimit"));
            // System_Company is read back as a Fab enum name, and tnt.SelectFab must give a
            // JCFabAuto for it.
            Assert.IsType<JCFabAuto>(tnt.SelectFab((Fab)Enum.Parse(typeof(Fab), query.GetConfig("System_Company").ToString())));

            var recipes = Client<IRecipeService>("RecipeService");
            // GetXmlRecipeList returns XML text whose Recipe elements carry the names in a Name
            // attribute.
            var list = XElement.Parse(recipes.GetXmlRecipeList(ModuleName.Triton, false));
            var names = list.Elements("Recipe").Select(r => (string)r.Attribute("Name")).ToList();
            Assert.Contains("Clean01", names);
            Assert.Contains("Ash02", names);
            Assert.Equal("Clean01", recipes.GetRecipeByBarcode(ModuleName.Triton, "RCP-CLEAN01"));
            // An unknown barcode yields an empty string, not null.
            Assert.Equal("", recipes.GetRecipeByBarcode(ModuleName.Triton, "NO-SUCH-BARCODE"));
        }

        [Fact]
        public void Login_AcceptsTheAccount_AndRefusesAWrongPassword()
        {
            var account = Client<IAccountService>("AccountService");
            // Both a wrong password and an empty account are refused.
            Assert.False(account.Login("admin", "wrong"));
            Assert.False(account.Login("", ""));
            Assert.True(account.Login("admin", "admin"));
        }
    }
}
