#!/usr/bin/python3 -I
# Presents the remote files of a clipboard offer read-only under <root>/files (FUSE, python3-llfuse),
# reading bytes on demand from the program's control.sock ("RCFS" requests).
# Modes: --runtime-directory | VIEW.json (run by systemd-run --user) | --cleanup VIEW.json (ExecStopPost).
import errno, json, os, select, signal, socket, stat, struct, subprocess, sys, threading, time

CHUNK = 65536


def runtime_directory():
    path = "/run/user/%d" % os.geteuid()
    if not os.path.isdir(path) or os.path.islink(path): sys.exit(1)
    print(path)


def view_root(definition):
    # Only a view folder made by the program is touched.
    root = os.path.dirname(os.path.abspath(definition))
    if os.path.basename(definition) != "view.json" or not os.path.basename(root).startswith("soldelin-clipboard-"): sys.exit(2)
    return root


def cleanup(definition):
    root = view_root(definition)
    subprocess.run(["/usr/bin/fusermount3", "-u", "-z", "-q", os.path.join(root, "files")], stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    for name in ("ready", "view.json", "control.sock"):
        try: os.unlink(os.path.join(root, name))
        except OSError: pass
    for path in (os.path.join(root, "files"), root):
        try: os.rmdir(path)
        except OSError: pass


def serve(definition):
    import llfuse
    root = view_root(definition)
    info = os.lstat(definition)
    if not stat.S_ISREG(info.st_mode) or info.st_uid != os.geteuid(): sys.exit(3)
    with open(definition, encoding="utf-8") as source: view = json.load(source)
    owner, group, nonce = int(view["owner"]), int(view["group"]), view["nonce"].encode("ascii")
    if owner != os.geteuid() or owner == 0 or len(nonce) != 32: sys.exit(3)
    sock_path, gate, now = os.path.join(root, "control.sock"), threading.Semaphore(4), time.time_ns()

    # At most 4 reads in flight: the program refuses a 9th at once, and each may still count one finished read.
    def request(index, offset, count):
        # One request per connection: RCFS, nonce, int32 index, int64 offset, int32 count; reply int32 length + data or -1.
        with gate, socket.socket(socket.AF_UNIX, socket.SOCK_STREAM) as client:
            client.connect(sock_path)
            client.sendall(b"RCFS" + nonce + struct.pack("<iqi", index, offset, count))
            reply = bytearray()
            while len(reply) < 4 or (struct.unpack_from("<i", reply)[0] > 0 and len(reply) < 4 + struct.unpack_from("<i", reply)[0]):
                part = client.recv(CHUNK + 4)
                if not part: raise OSError(errno.EIO, "short reply")
                reply += part
            length = struct.unpack_from("<i", reply)[0]
            if length < 0 or length > count: raise OSError(errno.EACCES if index == -1 else errno.EIO, "refused")
            return bytes(reply[4:4 + length])

    # Inode 1 is the root; entry i is inode i + 2. Wire names use "\" between folders, parents come first.
    entries, children, names = view["entries"], {llfuse.ROOT_INODE: {}}, {}
    for i, entry in enumerate(entries):
        parts = entry["Name"].split("\\")
        if any(p in ("", ".", "..") or "/" in p or "\0" in p for p in parts): sys.exit(3)
        parent = llfuse.ROOT_INODE if len(parts) == 1 else names["\\".join(parts[:-1])]
        names[entry["Name"]] = i + 2
        children[parent][parts[-1].encode("utf-8", "surrogateescape")] = i + 2
        if entry["Directory"]: children[i + 2] = {}

    class View(llfuse.Operations):
        def getattr(self, inode, ctx=None):
            a = llfuse.EntryAttributes()
            a.st_ino, a.st_uid, a.st_gid, a.st_blksize = inode, owner, group, CHUNK
            a.st_atime_ns = a.st_mtime_ns = a.st_ctime_ns = now
            a.attr_timeout = a.entry_timeout = 300
            # Owner write bits so pasted copies stay editable; the mount itself is read-only.
            if inode in children: a.st_mode, a.st_nlink = stat.S_IFDIR | 0o700, 2
            elif 2 <= inode < len(entries) + 2:
                a.st_mode, a.st_nlink, a.st_size = stat.S_IFREG | 0o600, 1, int(entries[inode - 2]["Size"])
                a.st_blocks = (a.st_size + 511) // 512
            else: raise llfuse.FUSEError(errno.ENOENT)
            return a

        def lookup(self, parent, name, ctx):
            if name == b".": return self.getattr(parent)
            inode = children.get(parent, {}).get(name)
            if inode is None: raise llfuse.FUSEError(errno.ENOENT)
            return self.getattr(inode)

        def opendir(self, inode, ctx):
            if inode not in children: raise llfuse.FUSEError(errno.ENOTDIR)
            return inode

        def readdir(self, inode, off):
            for n, (name, child) in enumerate(sorted(children[inode].items())):
                if n >= off: yield name, self.getattr(child), n + 1

        def open(self, inode, flags, ctx):
            if inode in children or inode - 2 not in range(len(entries)): raise llfuse.FUSEError(errno.EISDIR)
            if flags & os.O_ACCMODE != os.O_RDONLY: raise llfuse.FUSEError(errno.EROFS)
            # Status query: the program answers -1 once access is no longer allowed.
            try:
                with llfuse.lock_released: request(-1, 0, 0)
            except OSError as error: raise llfuse.FUSEError(error.errno or errno.EIO)
            return inode

        def read(self, inode, offset, size):
            total, data = int(entries[inode - 2]["Size"]), bytearray()
            try:
                with llfuse.lock_released:
                    while len(data) < size and offset + len(data) < total:
                        part = request(inode - 2, offset + len(data), min(CHUNK, size - len(data)))
                        if not part: break
                        data += part
            except OSError as error: raise llfuse.FUSEError(errno.EACCES if error.errno == errno.EACCES else errno.EIO)
            return bytes(data)

        def statfs(self, ctx):
            s = llfuse.StatvfsData()
            s.f_bsize = s.f_frsize = CHUNK
            s.f_namemax = 255
            return s

    # The view ends with its host process as well as with the unit.
    try: host = os.pidfd_open(int(view["host"]))
    except OSError: sys.exit(4)
    mount = os.path.join(root, "files")
    llfuse.init(View(), mount, ["fsname=soldelin-clipboard", "ro", "default_permissions"])
    try:
        with open(os.path.join(root, "ready"), "x"): pass
        threading.Thread(target=lambda: (select.select([host], [], []), os.kill(os.getpid(), signal.SIGTERM)), daemon=True).start()
        llfuse.main()
    finally:
        llfuse.close(unmount=True)


if __name__ == "__main__":
    if sys.argv[1:] == ["--runtime-directory"]: runtime_directory()
    elif len(sys.argv) == 3 and sys.argv[1] == "--cleanup": cleanup(sys.argv[2])
    elif len(sys.argv) == 2: serve(sys.argv[1])
    else: sys.exit(2)
