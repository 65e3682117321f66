namespace SoldeLin.Compatibility;

/// <summary>
/// None (zero) means automatic choice and matches no codec. The Vpx create calls receive the
/// others as (int)kind, so renumbering changes what the native library is asked to build.
/// </summary>
public enum VideoKind
{
    None = 0,
    Vp9 = 6,
    H264 = 10,
    Vp8 = 12
}
