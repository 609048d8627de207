namespace Welvaren.GEV
{
    /// <summary>
    /// Describes the image held by a user buffer.
    /// </summary>
    internal class CyImageInfo : CyObject
    {
    }
}
