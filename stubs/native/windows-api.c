/* Stand-in, under Mono on Linux, for the Windows calls Mono lacks: kernel32 MoveFileEx,
 * CreateHardLink, GetFileInformationByHandle(Ex), LoadLibrary; user32 ReleaseCapture;
 * dwmapi DwmSetWindowAttribute. Each does the real work with Linux calls. Strings arrive
 * as UTF-16; errno is set to the Windows error number, which Mono hands to
 * Marshal.GetLastWin32Error. WindowsApi.targets builds it; ModMachine.exe.config maps it. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

/* errno -> Windows error number (the ones Updater.WriteAtomic retries on: 5, 32, 33). */
static int win32_error(int e) {
    switch (e) {
    case ENOENT: return 2;                          /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;                         /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: case EISDIR: case EROFS: return 5; /* ERROR_ACCESS_DENIED */
    case EBADF: return 6;                           /* ERROR_INVALID_HANDLE */
    case ENOMEM: return 8;                          /* ERROR_NOT_ENOUGH_MEMORY */
    case EXDEV: return 17;                          /* ERROR_NOT_SAME_DEVICE */
    case EBUSY: case ETXTBSY: return 32;            /* ERROR_SHARING_VIOLATION */
    case ENOSPC: return 112;                        /* ERROR_DISK_FULL */
    case EEXIST: case ENOTEMPTY: return 183;        /* ERROR_ALREADY_EXISTS */
    case ENAMETOOLONG: return 206;                  /* ERROR_FILENAME_EXCED_RANGE */
    case EMLINK: return 1142;                       /* ERROR_TOO_MANY_LINKS */
    default: return 87;                             /* ERROR_INVALID_PARAMETER */
    }
}
static BOOL fail(int e) { errno = win32_error(e); return 0; }

/* UTF-16 (with surrogate pairs) to a malloc'd UTF-8 string. */
static char *utf8(const WCHAR *s) {
    size_t n = 0, o = 0;
    if (!s) return NULL;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

static void sync_path(const char *path) {
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd >= 0) { fsync(fd); close(fd); }
}

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_WRITE_THROUGH 0x8

/* Without MOVEFILE_REPLACE_EXISTING an existing target fails with ERROR_ALREADY_EXISTS. */
BOOL MoveFileEx(const WCHAR *existing, const WCHAR *destination, DWORD flags) {
    char *from = utf8(existing), *to = utf8(destination);
    int r, e;
    if (!from || !to) { free(from); free(to); return fail(existing && destination ? ENOMEM : EINVAL); }
    if (flags & MOVEFILE_REPLACE_EXISTING) r = rename(from, to);
    else {
        r = renameat2(AT_FDCWD, from, AT_FDCWD, to, RENAME_NOREPLACE);
        if (r != 0 && (errno == EINVAL || errno == ENOSYS)) { /* filesystem without NOREPLACE */
            struct stat st;
            r = lstat(to, &st) == 0 ? (errno = EEXIST, -1) : rename(from, to);
        }
    }
    e = errno;
    if (r == 0 && (flags & MOVEFILE_WRITE_THROUGH)) {
        sync_path(to);
        sync_path(dirname(to));
    }
    free(from); free(to);
    return r == 0 ? 1 : fail(e);
}

BOOL CreateHardLink(const WCHAR *destination, const WCHAR *existing, void *reserved) {
    char *to = utf8(destination), *from = utf8(existing);
    int r = from && to ? link(from, to) : (errno = EINVAL, -1), e = errno;
    free(from); free(to);
    return r == 0 ? 1 : fail(e);
}

/* FILETIME: 100 ns ticks since 1601-01-01. */
static int64_t filetime(struct timespec t) {
    return ((int64_t)t.tv_sec + 11644473600LL) * 10000000LL + t.tv_nsec / 100;
}
static DWORD attributes(const struct stat *st) {
    DWORD a = 0;
    if (S_ISDIR(st->st_mode)) a |= 0x10;            /* FILE_ATTRIBUTE_DIRECTORY */
    if (!(st->st_mode & S_IWUSR)) a |= 0x1;         /* FILE_ATTRIBUTE_READONLY */
    return a ? a : 0x80;                            /* FILE_ATTRIBUTE_NORMAL */
}
/* Birth time where the filesystem keeps one, else the status-change time. */
static struct timespec created(int fd, const struct stat *st) {
    struct statx sx;
    if (statx(fd, "", AT_EMPTY_PATH, STATX_BTIME, &sx) == 0 && (sx.stx_mask & STATX_BTIME))
        return (struct timespec){ sx.stx_btime.tv_sec, sx.stx_btime.tv_nsec };
    return st->st_ctim;
}

/* The layouts are Updater.BasicFileInformation and Updater.HandleFileInformation. */
typedef struct { int64_t creation, access, write, change; DWORD attributes; } FILE_BASIC_INFO;
typedef struct {
    DWORD attributes, creationLow, creationHigh, accessLow, accessHigh, writeLow, writeHigh,
        volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
} BY_HANDLE_FILE_INFORMATION;

/* Mono's SafeFileHandle holds the file descriptor. Only class 0 (FileBasicInfo) is kept. */
BOOL GetFileInformationByHandleEx(intptr_t handle, int kind, FILE_BASIC_INFO *info, DWORD size) {
    struct stat st;
    if (kind != 0) return fail(EINVAL);
    if (size < sizeof(FILE_BASIC_INFO)) { errno = 24; return 0; } /* ERROR_BAD_LENGTH */
    if (fstat((int)handle, &st) != 0) return fail(errno);
    info->creation = filetime(created((int)handle, &st));
    info->access = filetime(st.st_atim);
    info->write = filetime(st.st_mtim);
    info->change = filetime(st.st_ctim);
    info->attributes = attributes(&st);
    return 1;
}

BOOL GetFileInformationByHandle(intptr_t handle, BY_HANDLE_FILE_INFORMATION *info) {
    struct stat st;
    if (fstat((int)handle, &st) != 0) return fail(errno);
    int64_t c = filetime(created((int)handle, &st)), a = filetime(st.st_atim), w = filetime(st.st_mtim);
    uint64_t dev = st.st_dev, ino = st.st_ino, size = st.st_size;
    info->attributes = attributes(&st);
    info->creationLow = (DWORD)c; info->creationHigh = (DWORD)(c >> 32);
    info->accessLow = (DWORD)a; info->accessHigh = (DWORD)(a >> 32);
    info->writeLow = (DWORD)w; info->writeHigh = (DWORD)(w >> 32);
    info->volume = (DWORD)(dev ^ dev >> 32);
    info->sizeHigh = (DWORD)(size >> 32); info->sizeLow = (DWORD)size;
    info->links = (DWORD)st.st_nlink;
    info->indexHigh = (DWORD)(ino >> 32); info->indexLow = (DWORD)ino;
    return 1;
}

/* A Windows PE (WebView2Loader.dll) is no ELF object: NULL, as on a failed load. */
void *LoadLibrary(const WCHAR *path) {
    char *p = utf8(path);
    void *module = p ? dlopen(p, RTLD_NOW) : NULL;
    int e = p && access(p, F_OK) == 0 ? 193 : 126; /* ERROR_BAD_EXE_FORMAT / ERROR_MOD_NOT_FOUND */
    free(p);
    if (!module) errno = e;
    return module;
}

/* No desktop window manager to theme under X11. */
int DwmSetWindowAttribute(void *window, DWORD attribute, const void *value, DWORD size) { return 0; /* S_OK */ }

/* Mono's WinForms keeps capture in managed code: nothing native to release. */
BOOL ReleaseCapture(void) { return 1; }
