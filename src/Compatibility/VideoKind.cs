namespace SoldeLin.Compatibility;

/// <summary>
/// Zero is not a member, so default(VideoKind) matches no codec.
/// </summary>
public enum VideoKind
{
    Vp9 = 6,
    H264 = 10,
    Vp8 = 12
}
