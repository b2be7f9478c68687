using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Linq;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.RT;
using Torrozo.Triton160.Common;
using Xunit;

namespace Triton160.Tests
{
    /// <summary>
    /// The RT started once, as the program starts it, for the tests that share the PLC stand-in;
    /// each test starts with the chamber IDLE.
    /// </summary>
    public static class Rt
    {
        private static readonly object Locker = new object();
        private static object _application;

        public static void Start()
        {
            lock (Locker)
            {
                if (_application != null)
                {
                    if (State != PMState.IDLE)
                    {
                        Do(TritonOperation.OP_RECIPE_ABORT);
                        Do(TritonOperation.OP_ABORT);
                        Do(TritonOperation.OP_INVOKE);
                        TestEnv.WaitFor(() => State == PMState.IDLE, 30000);
                    }
                    return;
                }
                TestEnv.Init();
                _application = Activator.CreateInstance(typeof(RTEntity).Assembly.GetType("Torrozo.RT.RtApplication"), true);
                Assert.True(TestEnv.WaitFor(() => IO.AI["AI_Chamber_real_pressure_fb_"].Value > 0), "the PLC stand-in does not answer");
                Assert.True(TestEnv.WaitFor(() => State == PMState.IDLE));
            }
        }

        public static PMState State => (PMState)(int)DATA.Poll("PM.State");

        public static bool Do(TritonOperation operation, params object[] args) => OP.DoOperation(operation.ToString(), args);

        /// <summary>
        /// Runs the operation and waits for the chamber to pass through the state, which every
        /// accepted operation enters for at least one cycle, and come back to IDLE, calling the
        /// watch on the way.
        /// </summary>
        public static void Run(PMState busy, TritonOperation operation, params object[] args) => Run(busy, () => { }, operation, args);

        public static void Run(PMState busy, Action watch, TritonOperation operation, params object[] args)
        {
            Assert.True(Do(operation, args), operation + " refused");
            Assert.True(TestEnv.WaitFor(() => { watch(); return State == busy; }, 30000, 1), $"{operation} never reached {busy}");
            Assert.True(TestEnv.WaitFor(() => { watch(); return State == PMState.IDLE; }, 60000), $"{operation}: {State}");
        }

        /// <summary>
        /// Resets an alarm and waits for IDLE.
        /// </summary>
        public static void Reset()
        {
            Assert.True(Do(TritonOperation.OP_INVOKE));
            Assert.True(TestEnv.WaitFor(() => State == PMState.IDLE));
        }

        public static void PumpDown() => Run(PMState.PUMP, TritonOperation.OP_DOWN);

        /// <summary>
        /// Has the PLC stand-in hold a discrete input at the value (null lets it go), through its function 65.
        /// </summary>
        public static void Hold(string input, bool? value)
        {
            var plc = ((string)XDocument.Load(Path.Combine("Config", "_ioDefineTriton160.xml")).Root.Attribute("plc")).Split(':');
            var address = IO.DI[input].Address;
            var word = value == null ? 0xFFFF : value.Value ? 0xFF00 : 0;
            var frame = new byte[] { 0, 1, 0, 0, 0, 6, 0, 65, (byte)(address >> 8), (byte)address, (byte)(word >> 8), (byte)word };
            using (var client = new TcpClient(plc[0], int.Parse(plc[1])))
            {
                client.GetStream().Write(frame, 0, frame.Length);
                client.GetStream().Read(frame, 0, frame.Length);
            }
        }
    }

    [CollectionDefinition("RT", DisableParallelization = true)]
    public class RtCollection
    {
    }
}
