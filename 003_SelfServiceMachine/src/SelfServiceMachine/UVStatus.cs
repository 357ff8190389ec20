namespace SelfServiceMachine
{
    /// <summary>
    /// UV lamp state, with Unknown at -1 when it could not be read.
    /// </summary>
    enum UVStatus
    {
        Unknown = -1,
        Off = 0,
        On = 1,
    };
}
