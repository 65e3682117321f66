/*
 * Names four viewer scaling modes, with Adaptive as the zero default.
 */
namespace SoldeLin.Linux;

internal enum ViewerScale
{
    Adaptive = 0,
    Original = 1,
    Shrink = 2,
    Stretch = 3
}
