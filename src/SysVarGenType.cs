using System;

namespace Vector.CANoe.TypeLibGenerator
{
    /// <summary>
    /// Type of system variables
    /// </summary>
    public enum SysVarGenType
    {
        /// <summary>
        /// The values 0 and 1 are set explicitly, so stored or passed numbers stay stable.
        /// </summary>
        SystemVariables = 0,
        TestSystemVariables =1
    }
}
