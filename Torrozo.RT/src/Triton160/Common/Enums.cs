namespace Torrozo.Triton160.Common
{
    public enum ModuleName
    {
        System,
        PM,
        PM1,
        Triton,
    }

    /// <summary>
    /// RTEntity's operations; the operator screen's names are members with the value of the
    /// operation they mean.
    /// </summary>
    public enum TritonOperation
    {
        OP_DEVICE,
        OP_DOWN,
        OP_MANUAL_DOWN,
        OP_STOP_DOWN,
        OP_GAS_FLOW,
        OP_STOP_GAS_FLOW,
        OP_RF_POWER,
        OP_PURGE,
        OP_VENT,
        OP_SET_AUTO,
        OP_SET_MAN,
        OP_ABORT,
        OP_SC_SET,
        OP_RUNRECIPE,
        OP_RECIPE_SKIP,
        OP_RECIPE_ABORT,
        OP_LEAKCHECK,
        OP_DELETE_LEAKCHECKRESULT,
        OP_INVOKE,
        OP_BUZZER_STOP,
        DoSetWaterFlowAlarm,

        DoDeviceOperation = OP_DEVICE,
        StartPump = OP_DOWN,
        Pump = OP_DOWN,
        AbortProcess = OP_ABORT,
        StartGasFlow = OP_GAS_FLOW,
        GasFlow = OP_GAS_FLOW,
        StartRfPower = OP_RF_POWER,
        StartCyclePurge = OP_PURGE,
        StartVent = OP_VENT,
        ChangeConfig = OP_SC_SET,
        StartRecipe = OP_RUNRECIPE,
        SkipRecipe = OP_RECIPE_SKIP,
        AbortRecipe = OP_RECIPE_ABORT,
    }

    /// <summary>
    /// The chamber's states; the operator screen's names are members with the value of the state
    /// they show.
    /// </summary>
    public enum PMState
    {
        INIT,
        IDLE,
        ERROR,
        VENT,
        PUMP,
        STOP_PUMP,
        GAS_FLOW,
        STOP_GAS_FLOW,
        RFPOWER,
        LEAKCHECK,
        CYCLE_PURGE,
        RUNRECIPE,
        PRE_PROCESS,
        PROCESS,
        PostProcess,

        Idle = IDLE,
        Alarm = ERROR,
        Vent = VENT,
        Vacuum = PUMP,
        GasFlow = GAS_FLOW,
        RfPower = RFPOWER,
        CyclePurge = CYCLE_PURGE,
        Running = PROCESS,
    }

    /// <summary>
    /// The chamber's published data, "PM.&lt;name&gt;".
    /// </summary>
    public enum StateData
    {
        AutoMode,
        State,
        IsPressureOkForProcess,
        IsGasFlowStable,
        PumpTime,
        StepTotalRfTime,
        StepCurrentTime,
        StepTotalTime,
        Status,
        RecipeTime,
        LeakCheckTime,
        LastEvent,
        RecipeStep,
        RecipeBaseName,
        RecipeCycleLeft,
        RecipeRunningName,
        CurrentLotName,
    }
}

namespace Torrozo.Triton160.Common
{
    /// <summary>
    /// The factory host link, as the RT publishes it in "System.CommunicationStatus".
    /// </summary>
    public enum FACommunicationState
    {
        Disabled,
        EnabledNotCommunicating,
        EnabledCommunicating,
    }

    /// <summary>
    /// Who controls the tool, as the RT publishes it in "System.ControlStatus".
    /// </summary>
    public enum FAControlState
    {
        Unknown,
        EquipmentOffline,
        OnlineLocal,
        OnlineRemote,
    }
}
