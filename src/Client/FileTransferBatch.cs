using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace SoldeLin.Client
{
    public sealed class FileTransferBatch
    {
        /// <summary>
        /// Raised twice for each planned entry, as (completed, total, relative name): once before
        /// the entry starts and once after it finishes, so completed runs from 0 up to the plan
        /// count.
        /// </summary>
        public event Action<int, int, string> Progress;
        private readonly FileTransferClient transfer;
        private readonly CancellationToken cancellation;
        /// <summary>
        /// Asked with the local target path whenever a download would replace an existing file; a
        /// null callback or a false answer cancels the whole batch.
        /// </summary>
        private readonly Func<string, bool> overwrite;
        public FileTransferBatch(FileTransferClient transfer, CancellationToken cancellation, Func<string, bool> overwrite) { this.transfer = transfer; this.cancellation = cancellation; this.overwrite = overwrite; }
        private sealed class Entry { public string Source, Relative; public bool Directory; public long Size; }
        private static string Local(string root, string relative) { return new SharedFiles(root).Relative(root, relative); }
        /// <summary>
        /// Depth starts at 0 for the root, so up to 33 levels are accepted. The count is checked
        /// before each add, so a plan holds at most 8192 entries.
        /// </summary>
        private void Check(List<Entry> plan, int depth) { cancellation.ThrowIfCancellationRequested(); if (depth > 32 || plan.Count >= 8192) throw new IOException("В папке слишком много вложенных элементов"); }
        private void CollectLocal(string source, string relative, List<Entry> plan, int depth)
        {
            Check(plan, depth); LinuxFileBoundary.Require(source, false);
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка содержит ссылку. Выберите обычные файлы и папки.");
            bool directory = Directory.Exists(source);
            plan.Add(new Entry { Source = source, Relative = relative, Directory = directory, Size = directory ? 0 : new FileInfo(source).Length });
            if (!directory) return;
            // Relative paths always use backslashes, whichever side they describe. Each child name
            // goes through TransferPaths.Name, so one invalid name aborts the whole plan.
            foreach (var child in Directory.EnumerateFileSystemEntries(source)) CollectLocal(child, relative + "\\" + TransferPaths.Name(Path.GetFileName(child)), plan, depth + 1);
        }
        private void CollectRemote(string source, string relative, RemoteFileEntry entry, List<Entry> plan, int depth)
        {
            Check(plan, depth); if (entry.Link) throw new IOException("Папка содержит ссылку. Выберите обычные файлы и папки.");
            // A parent is added before its children, so when the plan is replayed, each directory
            // is created before anything inside it.
            plan.Add(new Entry { Source = source, Relative = relative, Directory = entry.Directory, Size = entry.Size });
            if (!entry.Directory) return;
            foreach (var child in transfer.ReadDirectory(source, cancellation)) CollectRemote(TransferPaths.Child(source, child.Name), relative + "\\" + TransferPaths.Name(child.Name), child, plan, depth + 1);
        }
        /// <summary>
        /// Copying the handler to a local means it cannot become null between the check and the
        /// call if a subscriber detaches.
        /// </summary>
        private void Notify(int completed, int total, string name) { var progress = Progress; if (progress != null) progress(completed, total, name); }
        public void Upload(string source, string remoteDirectory)
        {
            var plan = new List<Entry>(); source = Path.GetFullPath(source);
            // Trimming the trailing backslash makes a path such as C:\data\ yield the name data
            // rather than an empty name.
            CollectLocal(source, TransferPaths.Name(Path.GetFileName(source.TrimEnd('\\'))), plan, 0);
            int done = 0;
            foreach (var item in plan)
            {
                cancellation.ThrowIfCancellationRequested(); var target = RemotePath(remoteDirectory, item.Relative); Notify(done, plan.Count, item.Relative);
                // Files are uploaded into the parent of their computed target path, so the remote
                // name comes from the source file and not from target.
                if (item.Directory) transfer.CreateDirectory(target, cancellation); else transfer.TransferAndWait(() => transfer.Upload(item.Source, TransferPaths.Parent(target)), cancellation);
                Notify(++done, plan.Count, item.Relative);
            }
        }
        public void Download(string source, RemoteFileEntry root, string localDirectory)
        {
            var plan = new List<Entry>(); CollectRemote(source, TransferPaths.Name(root.Name), root, plan, 0);
            // This first pass runs Local on every entry, so any exception it throws for an entry
            // surfaces before any directory or file is written.
            foreach (var item in plan) Local(localDirectory, item.Relative);
            int done = 0;
            foreach (var item in plan)
            {
                cancellation.ThrowIfCancellationRequested(); var target = Local(localDirectory, item.Relative); Notify(done, plan.Count, item.Relative);
                if (item.Directory) Directory.CreateDirectory(target);
                else { bool replace = File.Exists(target); if (replace && (overwrite == null || !overwrite(target))) throw new OperationCanceledException(); transfer.TransferAndWait(() => transfer.Download(item.Source, item.Size, target, replace), cancellation); }
                Notify(++done, plan.Count, item.Relative);
            }
        }
        /// <summary>
        /// Each backslash-separated part is revalidated and joined one step at a time, so the
        /// remote separator is chosen by Child. For example, root /srv and relative a\b give
        /// /srv/a/b.
        /// </summary>
        private static string RemotePath(string root, string relative) { foreach (var part in relative.Split('\\')) root = TransferPaths.Child(root, TransferPaths.Name(part)); return root; }
    }
    public sealed class RemoteFileEntry { public string Name; public long Size; public bool Directory, Link; public DateTime? Modified; }
    public static class TransferPaths
    {
        public static string Name(string value)
        {
            // Besides the empty, dot and dot-dot names, this rejects names over 240 characters and
            // names ending in a dot or a space.
            if (string.IsNullOrEmpty(value) || value.Length > 240 || value == "." || value == ".." || value.EndsWith(".") || value.EndsWith(" ")) throw new InvalidDataException("Недопустимое имя файла");
            foreach (var ch in value) if (char.IsControl(ch) || char.GetUnicodeCategory(ch) == UnicodeCategory.Format || "/\\:*?\"<>|".IndexOf(ch) >= 0) throw new InvalidDataException("Недопустимое имя файла");
            var reserved = value.Split('.')[0].ToUpperInvariant();
            // Only the text before the first dot is tested. Com1.txt becomes COM1 and is rejected,
            // while COM0 and CONFIG pass.
            if (reserved == "CON" || reserved == "PRN" || reserved == "AUX" || reserved == "NUL" || reserved.Length == 4 && (reserved.StartsWith("COM") || reserved.StartsWith("LPT")) && reserved[3] >= '1' && reserved[3] <= '9') throw new InvalidDataException("Недопустимое имя файла");
            return value;
        }
        public static string PathText(string value) { if (value == null || value.Length > 4096) throw new InvalidDataException("Недопустимый путь"); foreach (var ch in value) if (char.IsControl(ch) || char.GetUnicodeCategory(ch) == UnicodeCategory.Format) throw new InvalidDataException("Недопустимый путь"); return value; }
        /// <summary>
        /// A drive name such as C: ignores the parent and returns C:\. Otherwise the separator
        /// follows the parent: none if it already ends in one, a backslash if it holds one or has a
        /// drive colon, and a slash otherwise. So /home plus a gives /home/a, and D: plus a gives
        /// D:\a.
        /// </summary>
        public static string Child(string parent, string name) { PathText(parent); if (name.Length == 2 && char.IsLetter(name[0]) && name[1] == ':') return name + "\\"; Name(name); return parent + (parent.EndsWith("/") || parent.EndsWith("\\") ? "" : parent.IndexOf('\\') >= 0 || parent.Length >= 2 && parent[1] == ':' ? "\\" : "/") + name; }
        /// <summary>
        /// Trailing separators are removed first and the result keeps its final separator. So
        /// /home/a/ gives /home/, and a bare name such as file gives an empty string.
        /// </summary>
        public static string Parent(string path) { PathText(path); var trimmed = path.TrimEnd('/', '\\'); var cut = Math.Max(trimmed.LastIndexOf('/'), trimmed.LastIndexOf('\\')); return cut < 0 ? "" : trimmed.Substring(0, cut + 1); }
    }
}
