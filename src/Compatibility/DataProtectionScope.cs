/*
 * Declares one data protection scope, CurrentUser, which is also the zero default.
 */
namespace SoldeLin.Compatibility;

public enum DataProtectionScope
{
    CurrentUser = 0
}
