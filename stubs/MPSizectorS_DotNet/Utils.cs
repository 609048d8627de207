// Stand-in for the 3D sensor's SDK (MPSizectorS_DotNet): its static utilities. There is no
// GPU on this machine, and the post-processing filters leave the frame as it is.
using System;

namespace MPSizectorS_DotNet
{
    public static class Utils
    {
        /// <summary>Returns the log line unchanged, whichever kinds are selected.</summary>
        public static string FilterLog(string log, bool kind0, bool kind1, bool kind2, bool kind3, bool kind4, bool kind5, bool kind6)
        {
            return log;
        }

        /// <summary>Only device 0 exists; any other id throws.</summary>
        public static void InitGpu(int gpuId, bool enable)
        {
            if (gpuId != 0)
                throw new ArgumentOutOfRangeException("gpuId", gpuId, "No such GPU device.");
        }

        public static void PostProcessFiltrate(FixZMapFrame frame, uint winSize, uint neighborCloseLevel, uint neighborNumLevel, bool useGpu, uint gpuGridSize, uint gpuBlockSize, bool mendPointOnly)
        {
        }

        public static void PostProcessRemoveBurrs(FixZMapFrame frame, uint winSize, uint winSize2, uint slopeLevel, uint neighborCloseLevel, uint neighborNumLevel, uint edgeSuppressLevel, bool useGpu, uint gpuGridSize, uint gpuBlockSize)
        {
        }

        public static void PostProcessMend(FixZMapFrame frame, uint winSize, uint method, bool useGpu, uint gpuGridSize, uint gpuBlockSize, int edgeLevel)
        {
        }
    }
}
