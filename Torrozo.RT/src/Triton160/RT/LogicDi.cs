namespace Torrozo.Triton160.RT
{
    /// <summary>
    /// Logic DIs: inputs the RT holds itself, one a public field, named as the field.
    /// </summary>
    public class LogicDi
    {
        /// <summary>
        /// Set: a water flow that stops raises the chamber's water-flow alarm.
        /// </summary>
        public bool WaterFlowAlarmEnable;
    }
}
