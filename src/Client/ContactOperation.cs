/*
 * Holds one contact operation as plain public fields in snake_case, with no logic of its own.
 */
using System.Text.Json.Serialization;
using SoldeLin.Linux;

namespace SoldeLin.Client;

public sealed class ContactOperation
{
    public string? operation,realm,id,name,remote_name,seen;
    public bool favorite,in_book,edited,deleted;
    public long base_revision;
}
