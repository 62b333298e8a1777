/*
 * Extension checks on a scan resolution's width and height: square when the two are equal,
 * oversized when either reaches 65536, and MEA-compatible when both are at most 8196.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using Rendario.Applications.SAL;
    public static class ScanResolutionExtensionMethods
    {
        public static bool IsSquare(this ScanResolution res) 
        { 
            return res.Width == res.Height;
        }

        public static bool IsOversized(this ScanResolution res)
        { 
            return res.Width >= 65536 || res.Height >= 65536; 
        }

        public static bool IsMeaCompatible(this ScanResolution res) 
        { 
            return res.Width <= 8196 && res.Height <= 8196; 
        }
    }
}
