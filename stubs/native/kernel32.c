/*
 * Stand-in for the Windows kernel32.dll entry points that MiteFen's WinAPI class imports, for
 * running under Mono on Linux (mapped by MiteFen.dll.config). Strings come as UTF-16, as the
 * W functions take them; a failure leaves the Win32 error code in errno, where Mono reads the
 * last error from.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <dirent.h>
#include <libgen.h>
#include <limits.h>
#include <mntent.h>
#include <sys/stat.h>
#include <sys/statvfs.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_BAD_EXE_FORMAT 193

#define FILE_CASE_SENSITIVE_SEARCH 0x1
#define FILE_CASE_PRESERVED_NAMES 0x2
#define FILE_UNICODE_ON_DISK 0x4
#define FILE_READ_ONLY_VOLUME 0x80000

#define SCS_32BIT_BINARY 0
#define SCS_DOS_BINARY 1
#define SCS_WOW_BINARY 2
#define SCS_64BIT_BINARY 6

/* A Windows path in UTF-16 as a UTF-8 Linux path, backslashes turned to slashes. */
static void to_path(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    while (*in && n + 4 < size) {
        uint32_t c = *in++;
        if (c >= 0xD800 && c < 0xDC00 && *in >= 0xDC00 && *in < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*in++ - 0xDC00);
        if (c == '\\')
            c = '/';
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* Copies ASCII text into a UTF-16 buffer of size characters. */
static void to_wide(const char *in, uint16_t *out, uint32_t size)
{
    uint32_t n = 0;
    if (!out || size == 0)
        return;
    while (in[n] && n + 1 < size) {
        out[n] = (unsigned char)in[n];
        n++;
    }
    out[n] = 0;
}

/* The type of the file system mounted at the longest mount point holding path. */
static void file_system_of(const char *path, char *type, size_t size)
{
    char real[PATH_MAX];
    size_t best = 0;
    struct mntent *m;
    FILE *f;
    type[0] = 0;
    if (!realpath(path, real) || !(f = setmntent("/proc/self/mounts", "r")))
        return;
    while ((m = getmntent(f))) {
        size_t len = strlen(m->mnt_dir);
        int inside = strncmp(real, m->mnt_dir, len) == 0
            && (real[len] == '/' || real[len] == 0 || (len == 1 && m->mnt_dir[0] == '/'));
        if (inside && len >= best) {
            best = len;
            snprintf(type, size, "%s", m->mnt_type);
        }
    }
    endmntent(f);
}

int GetVolumeInformationW(const uint16_t *root, uint16_t *volumeName, uint32_t volumeNameSize,
    uint32_t *serial, uint32_t *maxComponentLength, uint32_t *flags,
    uint16_t *fileSystemName, uint32_t fileSystemNameSize)
{
    char path[PATH_MAX], type[64];
    struct stat st;
    struct statvfs vfs;
    uint64_t id;
    to_path(root, path, sizeof path);
    if (stat(path, &st) != 0 || statvfs(path, &vfs) != 0) {
        errno = ERROR_PATH_NOT_FOUND;
        return 0;
    }
    /* The file system id, or the device number where the file system gives none. */
    id = vfs.f_fsid ? (uint64_t)vfs.f_fsid : (uint64_t)st.st_dev;
    if (serial)
        *serial = (uint32_t)(id ^ (id >> 32));
    if (maxComponentLength)
        *maxComponentLength = (uint32_t)vfs.f_namemax;
    if (flags)
        *flags = FILE_CASE_SENSITIVE_SEARCH | FILE_CASE_PRESERVED_NAMES | FILE_UNICODE_ON_DISK
            | ((vfs.f_flag & ST_RDONLY) ? FILE_READ_ONLY_VOLUME : 0);
    /* Linux keeps no volume label that an unprivileged process can read. */
    to_wide("", volumeName, volumeNameSize);
    file_system_of(path, type, sizeof type);
    to_wide(type, fileSystemName, fileSystemNameSize);
    return 1;
}

/* Opens path, matching its file name without regard to case as Windows does. */
static FILE *open_any_case(const char *path)
{
    char dir[PATH_MAX], name[PATH_MAX], found[PATH_MAX + 256], *folder;
    struct dirent *e;
    FILE *f = fopen(path, "rb");
    DIR *d;
    if (f)
        return f;
    snprintf(dir, sizeof dir, "%s", path);
    snprintf(name, sizeof name, "%s", path);
    folder = dirname(dir);
    if (!(d = opendir(folder)))
        return NULL;
    snprintf(name, sizeof name, "%s", basename(name));
    while ((e = readdir(d))) {
        if (strcasecmp(e->d_name, name) == 0) {
            snprintf(found, sizeof found, "%s/%s", folder, e->d_name);
            f = fopen(found, "rb");
            break;
        }
    }
    closedir(d);
    return f;
}

static uint32_t read_le(const unsigned char *p, int bytes)
{
    uint32_t v = 0;
    while (bytes--)
        v = (v << 8) | p[bytes];
    return v;
}

/* Reads the kind of executable from the file's header: MZ (DOS), then NE (16-bit Windows) or
   PE with a PE32 or PE32+ optional header; an ELF file by its class. */
int GetBinaryTypeW(const uint16_t *applicationName, uint32_t *binaryType)
{
    char path[PATH_MAX];
    unsigned char head[64], pe[26];
    uint32_t type;
    FILE *f;
    to_path(applicationName, path, sizeof path);
    if (!(f = open_any_case(path))) {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    memset(head, 0, sizeof head);
    memset(pe, 0, sizeof pe);
    if (fread(head, 1, sizeof head, f) >= 5 && memcmp(head, "\177ELF", 4) == 0)
        type = head[4] == 2 ? SCS_64BIT_BINARY : SCS_32BIT_BINARY;
    else if (head[0] == 'M' && head[1] == 'Z') {
        uint32_t offset = read_le(head + 0x3C, 4);
        type = SCS_DOS_BINARY;
        if (offset && fseek(f, offset, SEEK_SET) == 0 && fread(pe, 1, sizeof pe, f) >= 2) {
            if (memcmp(pe, "PE\0\0", 4) == 0) {
                uint32_t magic = read_le(pe + 24, 2);
                type = magic == 0x20B ? SCS_64BIT_BINARY : SCS_32BIT_BINARY;
            } else if (pe[0] == 'N' && pe[1] == 'E')
                type = SCS_WOW_BINARY;
        }
    } else {
        fclose(f);
        errno = ERROR_BAD_EXE_FORMAT;
        return 0;
    }
    fclose(f);
    *binaryType = type;
    return 1;
}
