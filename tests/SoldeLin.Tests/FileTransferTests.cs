/*
 * Joins the viewer's FileTransferClient and the host's FileTransferServer back to back, or drives
 * the server alone with hand-built Wire messages, and then checks the files left in a temporary
 * root. One test makes sure the shared root itself can be neither removed nor renamed. The other
 * uploads two files in one job, the first of which replaces an existing file.
 */
using SoldeLin.Client;
using SoldeLin.Compatibility;
using Xunit;

namespace SoldeLin.Tests;

// The viewer's file client and the host's file server, joined back to back as a session joins them.
public class FileTransferTests
{
    static string Root()
    {
        // Unique directory under the temp folder, created here and deleted in each test's finally.
        var root = Path.Combine(Path.GetTempPath(), "soldelin-files-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    // The listing names the shared root with a trailing slash; that name must not reach the root.
    [Fact]
    public void SharedRootIsNeitherRemovedNorRenamed()
    {
        var root = Root();
        try
        {
            File.WriteAllText(Path.Combine(root, "keep.txt"), "kept");
            // server is assigned just below; the client's send delegate only reads it when called,
            // which happens after the assignment.
            FileTransferServer server = null!;
            using var client = new FileTransferClient(data => server.Receive(new Wire.Reader(data)));
            // Each side's outgoing data is handed straight to the other side's Receive.
            using (server = new FileTransferServer(root, true, data => client.Receive(new Wire.Reader(data))))
            {
                // Both calls must throw; the read after the server is disposed shows that the file
                // under root was left alone.
                Assert.ThrowsAny<Exception>(() => client.Remove(root + "/", true, CancellationToken.None));
                Assert.ThrowsAny<Exception>(() => client.Rename(root + "/", "moved", CancellationToken.None));
            }
            Assert.Equal("kept", File.ReadAllText(Path.Combine(root, "keep.txt")));
        }
        finally { Directory.Delete(root, true); }
    }

    // One upload job of two files: the first replaces an existing file, the second is new.
    [Fact]
    public void UploadWritesANewFileAfterReplacingAnother()
    {
        var root = Root();
        try
        {
            File.WriteAllText(Path.Combine(root, "a.txt"), "old");
            using var server = new FileTransferServer(root, true, _ => { });
            // Wraps the fields in a kind message inside an envelope message, the two-level nesting
            // the server's Receive is given.
            void Send(int envelope, int kind, Wire.Writer fields) =>
                server.Receive(new Wire.Reader(new Wire.Writer().Message(envelope, new Wire.Writer().Message(kind, fields)).ToArray()));
            // One entry of the upload; field 2 is the file name, and fields 1 and 4 hold fixed
            // numbers.
            Wire.Writer Entry(string name) => new Wire.Writer().Number(1, 4).Text(2, name).Number(4, 3);
            // Opens the upload under root with both entries; every later message repeats 7 in
            // field 1 and names the file by its index in field 2.
            Send(17, 3, new Wire.Writer().Number(1, 7).Text(2, root).Message(3, Entry("a.txt")).Message(3, Entry("b.txt")).Number(5, 6));
            for (int index = 0; index < 2; index++)
            {
                Send(18, 5, new Wire.Writer().Number(1, 7).Signed(2, index).Number(4, 3).Number(5, 1));
                // Only for index 0, whose target a.txt already exists, an extra envelope-17
                // message of kind 9 is sent before the data.
                if (index == 0) Send(17, 9, new Wire.Writer().Number(1, 7).Signed(2, 0).Number(4, 0));
                // Kind 2 carries the three bytes 'new', and kind 4 follows it for the same index.
                Send(18, 2, new Wire.Writer().Number(1, 7).Signed(2, index).Bytes(3, "new"u8.ToArray()));
                Send(18, 4, new Wire.Writer().Number(1, 7).Signed(2, index));
            }
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "a.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "b.txt")));
        }
        finally { Directory.Delete(root, true); }
    }
}
