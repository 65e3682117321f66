/*
 * Holds a login's required principal, username, token and state dictionary.
 */
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SoldeLin.Client;

public sealed class LegacyAccountLogin {
    public required string Principal,Username,Token;
    public required Dictionary<string,object> State;
}
