/// <summary>
/// Struct containing constants used by the Eii
/// communication generation.
/// </summary>
internal struct Defines
{
    /// <summary>
    /// The name of the module that this object is being used in.
    /// </summary>
    public const string ModuleName = "EII";
}
