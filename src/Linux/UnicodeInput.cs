// TEMPORARY placeholder written by the lead so the build can proceed; the portal helper replaces this file.
namespace SoldeLin.Linux;
sealed class UnicodeInput : IDisposable { internal bool Send(uint scalar) => false; public void Dispose() { } }
