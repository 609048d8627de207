namespace Welvaren.GEV
{
    /// <summary>
    /// Base of the library objects whose calls report a result code.
    /// </summary>
    internal class CyErrorInterface : CyObject
    {
    }
}
