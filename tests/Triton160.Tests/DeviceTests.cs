using System;
using System.IO;
using System.Linq;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.MES.SELDELIN;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Triton160.RT.Device;
using Xunit;

namespace Triton160.Tests
{
    [Collection("RT")]
    public class DeviceTests
    {
        public DeviceTests() => Rt.Start();

        [Fact]
        public void ValveCommand_ReachesThePlc_AndItsFeedbackComesBack()
        {
            Assert.True(DEVICE.Do("ValveGp1.TurnValve", 0, true, "true"));
            Assert.True(TestEnv.WaitFor(() => IO.DI["DI_GP1_valve_fb"].Value));
            Assert.True(((AITValveData)DATA.Poll("Device.System.ValveGp1")).Feedback);

            Assert.True(DEVICE.Do("ValveGp1.TurnValve", 0, true, "false"));
            Assert.True(TestEnv.WaitFor(() => !DeviceModel.ValveMfc1.Status));
            Assert.False(DEVICE.Do("ValveGp1.NoSuchOperation", 0, true));
        }

        [Fact]
        public void MfcSetPoint_GivesItsFlow_WithinFullScale()
        {
            Assert.True(DEVICE.Do("Gp4Mfc.Ramp", 0, true, "120"));
            Assert.True(TestEnv.WaitFor(() => Math.Abs(DeviceModel.MfcGas4.FeedBack - 120) < 0.01));
            Assert.Equal(120, ((AITMfcData)DATA.Poll("Device.System.Gp4Mfc")).FeedBack, 2);

            DEVICE.Do("Gp4Mfc.Ramp", 0, true, "900");
            Assert.True(TestEnv.WaitFor(() => Math.Abs(DeviceModel.MfcGas4.FeedBack - 200) < 0.01));
            DEVICE.Do("Gp4Mfc.Ramp", 0, true, "0");
        }

        [Fact]
        public void InterlockedWrite_IsRefused()
        {
            Assert.True(DeviceModel.ValveChamberPumping.TurnValve(true, out _));
            Assert.True(TestEnv.WaitFor(() => DeviceModel.ValveChamberPumping.Status));

            Assert.False(DeviceModel.ValveVent.TurnValve(true, out var reason));
            Assert.Contains("vent valve can not open", reason);
            Assert.False(IO.DO["DO_Vent_valve"].Value);

            DeviceModel.ValveChamberPumping.TurnValve(false, out _);
            Assert.True(TestEnv.WaitFor(() => !DeviceModel.ValveChamberPumping.Status));
            Assert.True(DeviceModel.ValveVent.TurnValve(true, out _));
            DeviceModel.ValveVent.TurnValve(false, out _);
        }

        [Fact]
        public void JobRecord_WritesItsCsv_WithPressureFlowAndPowerFromThePlc()
        {
            DeviceModel.MainPump.SetPump(true, out _);
            DEVICE.Do("Gp1Mfc.Ramp", 0, true, "80");
            Assert.True(TestEnv.WaitFor(() => DeviceModel.MainPump.IsRunning && DeviceModel.MfcGas1.FeedBack > 79));
            Assert.True(DeviceModel.Rf.SetPower(150));
            Assert.True(TestEnv.WaitFor(() => DeviceModel.Rf.ForwardPower > 149));

            var lot = "CSV" + DateTime.Now.Ticks + "/";
            var file = Path.Combine("Logs", lot.TrimEnd('/') + ".csv");
            var fab = new SELDELINFabAuto();
            Assert.True(fab.StartJobRecord(lot, "Clean01", "PLASMA", "OP01"));
            Assert.False(fab.StartJobRecord(lot, "Clean01", "PLASMA", "OP01"));
            fab.EndJobRecord();
            var next = lot.TrimEnd('/') + "-2";
            var nextFile = Path.Combine("Logs", next + ".csv");
            Assert.True(fab.StartJobRecord(next, "Clean01", "PLASMA", "OP01"));
            fab.EndJobRecord();

            Assert.True(TestEnv.WaitFor(() => File.Exists(file) && File.ReadAllLines(file).Length == 3));
            Assert.True(TestEnv.WaitFor(() => File.Exists(nextFile) && File.ReadAllLines(nextFile).Length == 3));
            Assert.NotEqual("", File.ReadAllLines(nextFile)[1].Split(',')[6]);
            var rows = File.ReadAllLines(file).Skip(1).Select(l => l.Split(',')).ToList();
            Assert.NotEqual("", rows[0][6]);
            Assert.NotEqual("", rows[1][7]);
            Assert.All(rows, r => Assert.Equal(new[] { lot.TrimEnd('/'), "PLASMA", "OP01", "T160-01", "Triton160", "Clean01" }, r.Take(6)));
            Assert.All(rows, r => Assert.Equal("80", r[8]));
            Assert.All(rows, r => Assert.Equal("150", r[10]));
            Assert.All(rows, r => Assert.Equal(DeviceModel.ChamberPressure.Value, double.Parse(r[9]), 0));

            DeviceModel.Rf.SetPower(0);
            DEVICE.Do("Gp1Mfc.Ramp", 0, true, "0");
            DeviceModel.MainPump.SetPump(false, out _);
        }
    }
}
