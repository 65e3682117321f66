/*
 * Holds the Linux build's version string and build number as constants.
 */
namespace SoldeLin.Linux;

internal static class LinuxBuildInfo
{
    internal const string Version = "0.1.5";
    internal const int Build = 160;
}
