/*
 * Names five registration states, from Connecting (zero default) through Ready, Reconnecting,
 * Rejected and Stopped.
 */
namespace SoldeLin.Compatibility;

public enum RegistrationState
{
    Connecting = 0,
    Ready = 1,
    Reconnecting = 2,
    Rejected = 3,
    Stopped = 4
}
