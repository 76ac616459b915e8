/* Stand-in for kernel32.dll on machines without Windows: the two functions that
 * src/ProfileCleanup.cs calls, done with the file system's own calls. The build compiles it to
 * kernel32.dll.so beside the program, where .NET looks for kernel32.dll first. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>

#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000U

typedef struct { uint32_t Low, High; } FileTime;

/* The layout of FileInfoNative in src/ProfileCleanup.cs. */
typedef struct {
    uint32_t Attributes;
    FileTime Created, Accessed, Written;
    uint32_t Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
} FileInfoNative;

/* Opens the path, given in UTF-16, for its attributes only; returns the descriptor, or -1. */
intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security,
    uint32_t creation, uint32_t flags, void *template) {
    size_t units = 0;
    while (path[units]) units++;
    char utf8[3 * units + 1], *in = (char *)path, *out = utf8;
    size_t inLeft = 2 * units, outLeft = 3 * units;
    iconv_t cd = iconv_open("UTF-8",
        __BYTE_ORDER__ == __ORDER_LITTLE_ENDIAN__ ? "UTF-16LE" : "UTF-16BE");
    if (cd == (iconv_t)-1) return -1;
    size_t done = iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    if (done == (size_t)-1) return -1;
    *out = '\0';
    return open(utf8, O_PATH | O_CLOEXEC
        | ((flags & FILE_FLAG_OPEN_REPARSE_POINT) ? O_NOFOLLOW : 0));
}

/* Fills info from fstat of the descriptor; nonzero on success, 0 on failure. */
int GetFileInformationByHandle(intptr_t file, FileInfoNative *info) {
    struct stat st;
    if (fstat((int)file, &st) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->Attributes = S_ISDIR(st.st_mode) ? 16U : S_ISLNK(st.st_mode) ? 1024U : 128U;
    info->Volume = (uint32_t)st.st_dev;
    info->SizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
    info->SizeLow = (uint32_t)st.st_size;
    info->Links = (uint32_t)st.st_nlink;
    info->IndexHigh = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->IndexLow = (uint32_t)st.st_ino;
    return 1;
}
