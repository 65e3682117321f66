/*
 * Describes a disposable incoming peer with active and clipboard flags, events for clipboard
 * packets, chat text and ending, and methods to send clipboard bytes or chat.
 */
namespace SoldeLin.Compatibility;

public interface IIncomingPeer : IDisposable
{
    bool Active { get; }
    bool ClipboardEnabled { get; }
    event Action<ClipboardPacket> Clipboard;
    event Action<string> Chat;
    event Action<string> Ended;
    void SendClipboard(byte[] bytes);
    void SendChat(string text);
}
