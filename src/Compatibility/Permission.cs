namespace SoldeLin.Compatibility;

/// <summary>
/// Permission kinds that the host grants in field 6 of a control message; the value is the kind number.
/// </summary>
public enum Permission
{
    Recording = 6
}
