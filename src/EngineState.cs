/*
 * Engine states are sent over the wire as their Int32 value, numbered in declaration order from
 * Sleep = 0 to Defect = 14, so reordering or inserting members changes what each number means.
 */
namespace Ixvera.IFace.Eii
{
#pragma warning disable 1591
    #region Enumerations

    public enum EngineState
    {
        Sleep,
        Unconfigured,
        Configuring,
        Zerosds,
        Idle,
        Idleerror,
        Initiating,
        Warmingup,
        Standby,
        Starting,
        Running,
        Stopping,
        Lowpower,
        Medium,
        Defect
    }
    #endregion
#pragma warning restore 1591
}
