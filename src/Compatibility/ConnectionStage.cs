/*
 * Lists seven connection stages in ascending order, from Searching (zero) to Connected.
 */
namespace SoldeLin.Compatibility;

public enum ConnectionStage
{
    Searching = 0,
    Connecting = 1,
    Securing = 2,
    Password = 3,
    Approval = 4,
    Video = 5,
    Connected = 6
}
