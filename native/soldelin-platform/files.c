/* File boundary for transfers, the installed-owner file and UID_MIN. */
#define _GNU_SOURCE
#include "platform.h"
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/vfs.h>
#include <unistd.h>

/* Kernel and virtual file systems whose entries are not user files. */
static int pseudo(int fd)
{
    static const unsigned long magic[] = {
        0x9fa0 /* proc */, 0x62656572 /* sysfs */, 0x64626720 /* debugfs */, 0x74726163 /* tracefs */,
        0x73636673 /* securityfs */, 0x27e0eb /* cgroup */, 0x63677270 /* cgroup2 */, 0xcafe4a11 /* bpf */,
        0x1cd1 /* devpts */, 0x6165676c /* pstore */, 0xde5e81e4 /* efivarfs */, 0x62656570 /* configfs */,
        0x65735543 /* fusectl */, 0x42494e4d /* binfmt_misc */, 0x6e736673 /* nsfs */,
        0xf97cff8c /* selinuxfs */, 0x43415d53 /* smackfs */, 0x19800202 /* mqueue */,
        0x67596969 /* rpc_pipefs */, 0x50495045 /* pipefs */, 0x534f434b /* sockfs */ };
    struct statfs s;
    if (fstatfs(fd, &s)) return 1;
    for (size_t i = 0; i < sizeof magic / sizeof *magic; i++)
        if ((unsigned long)s.f_type == magic[i]) return 1;
    return 0;
}

/* devtmpfs reports the tmpfs magic, so /dev is recognised by its device when it is a mount. */
static int under_dev(const struct stat *st)
{
    struct stat dev, root;
    return !lstat("/dev", &dev) && S_ISDIR(dev.st_mode) && !lstat("/", &root) &&
           dev.st_dev != root.st_dev && st->st_dev == dev.st_dev;
}

/* Walks an absolute path one component at a time with O_PATH|O_NOFOLLOW, so no symlink is followed
 * anywhere. Returns an O_PATH descriptor of the last existing component (a directory or regular
 * file), -2 when allow_missing and the tail does not exist (the parent is a directory), -1 if refused. */
static int walk(const char *path, int allow_missing, struct stat *st)
{
    if (!path || path[0] != '/' || strlen(path) >= PATH_MAX) return -1;
    char copy[PATH_MAX];
    strcpy(copy, path);
    int fd = open("/", O_PATH | O_DIRECTORY | O_CLOEXEC);
    if (fd < 0 || fstat(fd, st) || pseudo(fd)) goto refuse;
    char *save = NULL;
    for (char *name = strtok_r(copy, "/", &save); name; name = strtok_r(NULL, "/", &save)) {
        if (!strcmp(name, ".")) continue;
        if (!strcmp(name, "..") || !S_ISDIR(st->st_mode)) goto refuse;
        int next = openat(fd, name, O_PATH | O_NOFOLLOW | O_CLOEXEC);
        if (next < 0) {
            if (errno == ENOENT && allow_missing) {
                while ((name = strtok_r(NULL, "/", &save)))
                    if (!strcmp(name, "..")) goto refuse;
                close(fd);
                return -2;
            }
            goto refuse;
        }
        close(fd);
        fd = next;
        if (fstat(fd, st) || !(S_ISDIR(st->st_mode) || S_ISREG(st->st_mode)) || pseudo(fd) || under_dev(st))
            goto refuse;
    }
    return fd;
refuse:
    if (fd >= 0) close(fd);
    return -1;
}

API int RuFileBoundary(const char *path, int32_t allow_missing)
{
    struct stat st;
    int fd = walk(path, allow_missing, &st);
    if (fd == -2) return 1;
    if (fd < 0) return 0;
    close(fd);
    return 1;
}

/* The regular file is opened through its verified parent and must still be the same inode;
 * O_NONBLOCK keeps a FIFO swapped in meanwhile from blocking the open. */
API int RuOpenRegularRead(const char *path)
{
    struct stat st, now;
    int fd = walk(path, 0, &st);
    if (fd < 0) return -1;
    close(fd);
    if (!S_ISREG(st.st_mode)) return -1;
    const char *slash = strrchr(path, '/');
    char parent[PATH_MAX];
    size_t n = (size_t)(slash - path);
    memcpy(parent, path, n ? n : 1);
    parent[n ? n : 1] = 0;
    int dir = walk(parent, 0, &now);
    if (dir < 0) return -1;
    fd = openat(dir, slash + 1, O_RDONLY | O_NOFOLLOW | O_NONBLOCK | O_NOCTTY | O_CLOEXEC);
    close(dir);
    if (fd < 0) return -1;
    if (fstat(fd, &now) || !S_ISREG(now.st_mode) || now.st_dev != st.st_dev || now.st_ino != st.st_ino ||
        fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) & ~O_NONBLOCK)) {
        close(fd);
        return -1;
    }
    return fd;
}

/* Absolute, no empty, "." or ".." component, no trailing slash, valid UTF-8 without controls. */
static int normalized(const char *p)
{
    if (p[0] != '/' || !p[1]) return 0;
    for (const char *c = p; *c; c++) if ((unsigned char)*c < 0x20 || *c == 0x7f) return 0;
    for (const char *c = p; *c;) {
        const char *end = strchr(c + 1, '/');
        size_t n = end ? (size_t)(end - c - 1) : strlen(c + 1);
        if (!n || (n == 1 && c[1] == '.') || (n == 2 && c[1] == '.' && c[2] == '.')) return 0;
        c += n + 1;
    }
    for (const unsigned char *c = (const unsigned char *)p; *c;) {
        int len = *c < 0x80 ? 1 : (*c & 0xe0) == 0xc0 ? 2 : (*c & 0xf0) == 0xe0 ? 3 : (*c & 0xf8) == 0xf0 ? 4 : 0;
        if (!len) return 0;
        uint32_t v = len == 1 ? *c : *c & (0x7f >> len);
        for (int i = 1; i < len; i++) {
            if ((c[i] & 0xc0) != 0x80) return 0;
            v = v << 6 | (c[i] & 0x3f);
        }
        if ((len == 2 && v < 0x80) || (len == 3 && v < 0x800) || (len == 4 && (v < 0x10000 || v > 0x10ffff)) ||
            (v >= 0xd800 && v <= 0xdfff))
            return 0;
        c += len;
    }
    return 1;
}

/* A root-owned file not writable by others; 0 = absent, -1 = present but unsafe. */
static int trusted(int fd, int dir)
{
    struct stat st;
    if (fstat(fd, &st) || st.st_uid != 0 || (st.st_mode & 022)) return -1;
    return dir ? (S_ISDIR(st.st_mode) ? 1 : -1) : (S_ISREG(st.st_mode) && st.st_size <= 8192 ? 1 : -1);
}

/* /etc/soldelin/owner, written by the installer: lines uid=N, profile=PATH, socket=PATH. */
API int RuReadInstalledOwner(char *profile, int32_t profile_len, char *sock, int32_t socket_len)
{
    if (profile && profile_len > 0) profile[0] = 0;
    if (sock && socket_len > 0) sock[0] = 0;
    if (!profile || !sock || profile_len < 2 || socket_len < 2) return -1;
    int dir = open("/etc/soldelin", O_RDONLY | O_DIRECTORY | O_NOFOLLOW | O_CLOEXEC);
    if (dir < 0) return errno == ENOENT ? 0 : -1;
    int fd = trusted(dir, 1) < 0 ? -1 : openat(dir, "owner", O_RDONLY | O_NOFOLLOW | O_NONBLOCK | O_CLOEXEC);
    int absent = fd < 0 && errno == ENOENT;
    close(dir);
    if (fd < 0) return absent ? 0 : -1;
    char text[8193];
    ssize_t n = trusted(fd, 0) < 0 ? -1 : read(fd, text, 8193);
    close(fd);
    if (n < 0 || n > 8192 || memchr(text, 0, (size_t)n)) return -1;
    text[n] = 0;
    long uid = -1;
    const char *found_profile = NULL, *found_socket = NULL;
    char *save = NULL;
    for (char *line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
        char *value = strchr(line, '=');
        if (!value) return -1;
        *value++ = 0;
        if (!strcmp(line, "uid")) {
            char *end;
            errno = 0;
            long v = strtol(value, &end, 10);
            if (uid >= 0 || value[0] < '1' || value[0] > '9' || *end || errno || v > INT32_MAX) return -1;
            uid = v;
        } else if (!strcmp(line, "profile")) {
            if (found_profile || !normalized(value) || strlen(value) >= (size_t)profile_len || strlen(value) > 4096)
                return -1;
            found_profile = value;
        } else if (!strcmp(line, "socket")) {
            if (found_socket || !normalized(value) || strlen(value) >= (size_t)socket_len || strlen(value) > 107)
                return -1;
            found_socket = value;
        }
    }
    if (uid < 1 || !found_profile || !found_socket) return -1;
    strcpy(profile, found_profile);
    strcpy(sock, found_socket);
    return (int)uid;
}

static uint32_t uid_min = 1000;
static pthread_once_t uid_once = PTHREAD_ONCE_INIT;

static void read_login_defs(void)
{
    FILE *f = fopen("/etc/login.defs", "re");
    char line[512];
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        char key[64], *end;
        int used = 0;
        if (sscanf(line, " %63s %n", key, &used) != 1 || strcmp(key, "UID_MIN")) continue;
        errno = 0;
        unsigned long v = strtoul(line + used, &end, 0);
        if (!errno && end != line + used && v > 0 && v <= INT32_MAX) uid_min = (uint32_t)v;
    }
    fclose(f);
}

API uint32_t RuDesktopUidMinimum(void)
{
    pthread_once(&uid_once, read_login_defs);
    return uid_min;
}
