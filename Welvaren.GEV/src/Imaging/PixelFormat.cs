namespace Welvaren.Imaging
{
    public enum PixelFormat
    {
        /// <summary>
        /// One byte per pixel in a Bayer mosaic whose rows run G R G R ... then B G B G ...
        /// </summary>
        BayerGRBG,
    }
}
