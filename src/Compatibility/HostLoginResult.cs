/*
 * Names four host login outcomes, with ConsentRequired as the zero default.
 */
namespace SoldeLin.Compatibility;

public enum HostLoginResult
{
    ConsentRequired = 0,
    AwaitingPassword = 1,
    WrongPassword = 2,
    PasswordThrottled = 3
}
