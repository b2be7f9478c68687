extern alias ui;

using System;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.Util;
using Torrozo.Triton160.Common;
using Xunit;
using WcfClient = ui::Torrozo.Triton160.UI.Wcf.WcfClient;

namespace Triton160.Tests
{
    /// <summary>
    /// The operator screen's commands, sent through the screen's own WCF client as its view model sends them.
    /// </summary>
    [Collection("RT")]
    public class OperatorScreenTests
    {
        private static WcfClient Wcf => Singleton<WcfClient>.Instance;

        public OperatorScreenTests() => Rt.Start();

        private PMState State => (PMState)(int)Wcf.Query.GetData("PM.State");

        private void Run(PMState busy, TritonOperation operation, params object[] args)
        {
            // Seeing IDLE alone could pass before the operation has started, so the busy state
            // must be seen first.
            var seen = false;
            Assert.True(Wcf.Invoker.DoOperation(operation.ToString(), args), operation + " refused");
            Assert.True(TestEnv.WaitFor(() => (seen |= State == busy) && State == PMState.IDLE, 60000), $"{operation}: {State}");
        }

        [Fact]
        public void ScreenCommands_ReachTheRt_AndItsDataComesBack()
        {
            Run(PMState.VENT, TritonOperation.StartVent);
            // A lower base pressure and shorter time limit for the pump-down. Both are put back in
            // the finally to 100 and 600, the values ServiceTests expects.
            Assert.True(Wcf.Invoker.DoOperation(TritonOperation.ChangeConfig.ToString(), "System_PumpBasePressure", 50.0));
            Assert.True(Wcf.Invoker.DoOperation(TritonOperation.ChangeConfig.ToString(), "System_PumpTimeLimit", 300.0));
            try
            {
                Assert.Equal(50.0, Wcf.Query.GetConfig("System_PumpBasePressure"));
                Run(PMState.PUMP, TritonOperation.StartPump);
                // The pump-down ends at or below the base pressure of 50 set above.
                Assert.InRange(((AITPressureMeterData)Wcf.Query.GetData("Device.System.ChamberPressure")).FeedBack, 0, 50);
            }
            finally
            {
                Wcf.Invoker.DoOperation(TritonOperation.ChangeConfig.ToString(), "System_PumpBasePressure", 100.0);
                Wcf.Invoker.DoOperation(TritonOperation.ChangeConfig.ToString(), "System_PumpTimeLimit", 600.0);
            }

            // The fourth flow value, 10, is what Gp4Mfc reports, compared to one decimal place.
            Run(PMState.GAS_FLOW, TritonOperation.StartGasFlow, 30.0, 0.0, 0.0, 10.0, 0.0, 0.0);
            Assert.Equal(10.0, ((AITMfcData)Wcf.Query.GetData("Device.System.Gp4Mfc")).FeedBack, 1);
            Assert.True(((AITValveData)Wcf.Query.GetData("Device.System.ValveGp1")).Feedback);

            var device = TritonOperation.DoDeviceOperation.ToString();
            Assert.True(Wcf.Invoker.DoOperation(device, TritonDevice.Rf.ToString(), AITRfOperation.Enable.ToString(), "true"));
            Assert.True(TestEnv.WaitFor(() => ((AITRfData)Wcf.Query.GetData("Device.System.Rf")).IsRfOn));
            // RF is switched off again so the following steps and tests don't run with it on.
            Wcf.Invoker.DoOperation(device, TritonDevice.Rf.ToString(), AITRfOperation.Enable.ToString(), "false");

            // Disabled then enabled, so the test leaves the water flow alarm enabled.
            Assert.True(Wcf.Invoker.DoOperation(TritonOperation.DoSetWaterFlowAlarm.ToString(), false));
            Assert.False(IO.DI["WaterFlowAlarmEnable"].Value);
            Assert.True(Wcf.Invoker.DoOperation(TritonOperation.DoSetWaterFlowAlarm.ToString(), true));
            Assert.True(IO.DI["WaterFlowAlarmEnable"].Value);
        }

        /// <summary>
        /// The run's skip and abort are RecipeRunTests'; the next test's start ends this run.
        /// </summary>
        [Fact]
        public void StartRecipe_WithALot_RunsWithThatLot()
        {
            // Ticks make the lot unique, so database rows and MES records from earlier runs never
            // match.
            var lot = "LOT-U" + DateTime.Now.Ticks;
            Assert.True(Wcf.InvokeService_DoOperation(TritonOperation.StartRecipe.ToString(), "Clean01", "", lot));
            Assert.True(TestEnv.WaitFor(() => State == PMState.PROCESS && (string)Wcf.Query.GetData("PM.CurrentLotName") == lot, 30000));
        }
    }
}
