namespace Welvaren.Cameras.Sizector3D
{
    /// <summary>
    /// Empty type; inside this namespace the bare name Bitmap resolves here, not to
    /// System.Drawing.Bitmap.
    /// </summary>
    internal class Bitmap
    {
    }
}
