/*
 * Builds a Runtime off the calling thread, retrying every 300 ms for up to 15 seconds on I/O or
 * socket failures while the host bridge is configured.
 */
namespace SoldeLin.Linux;
internal static class GuiStartup {
    internal static async Task<Runtime> Open(string profile, CancellationToken cancellation, Action<string> progress) {
        // Any other exception, or one raised after this deadline, propagates at once.
        var deadline = Environment.TickCount64+15000;
        while(true) {
            cancellation.ThrowIfCancellationRequested();
            try { return await Task.Run(()=>new Runtime(profile,true),cancellation); }
            catch(Exception ex) when((ex is IOException or System.Net.Sockets.SocketException)&&HostBridgeClient.Configured&&Environment.TickCount64<deadline) { progress("Служба запускается. Подождите немного."); await Task.Delay(300,cancellation); }
        }
    }
}
