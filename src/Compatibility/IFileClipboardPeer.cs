/*
 * Lets a peer report whether file clipboard sharing is enabled, raise received bytes and send
 * bytes.
 */
namespace SoldeLin.Compatibility;

public interface IFileClipboardPeer
{
    bool FileClipboardEnabled { get; }
    event Action<byte[]> FileClipboard;
    void SendFileClipboard(byte[] bytes);
}
