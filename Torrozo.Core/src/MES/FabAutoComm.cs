using System.Collections.Generic;
using Torrozo.Core.MES.SELDELIN;

namespace Torrozo.Core.MES
{
    /// <summary>
    /// 工厂MES: 0 不连MES
    /// </summary>
    public enum Fab
    {
        None = 0,
        JC = 1,
        SELDELIN = 2,
    }

    /// <summary>
    /// Equipment status codes reported to the MES (0 INIT, 1 IDLE, 2 busy, 3 ERROR).
    /// </summary>
    public enum PState
    {
        Init = 0,
        Idle = 1,
        Busy = 2,
        Error = 3,
    }

    /// <summary>
    /// Base of the MES clients. A fab that does not override CheckIn/CheckOut passes them.
    /// </summary>
    public abstract class FabAutoComm
    {
        public virtual string GetRecipeByLot(List<string> list) => string.Empty;

        public virtual bool CheckIn() => true;

        public virtual bool CheckOut() => true;

        public virtual ResponseResult GetRecipeByMultipleLot(List<string> list, string machineNumber, string machineType, string webApi)
        {
            return null;
        }

        public virtual bool SaveMachineErrorRecord(List<RequestMachineErrorRecord> requestRecords) => true;

        public virtual bool SaveMachineStatusRecord(int State) => true;

        public virtual bool StartJobRecord(string lotId = "", string recipeName = "", string operation = "", string operatorId = "")
        {
            return true;
        }

        public virtual void EndJobRecord()
        {
        }
    }
}
