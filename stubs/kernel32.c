/* Stand-in for kernel32.dll under Mono off Windows: only the two functions that src/SetupSupport.cs
   imports, answered from the Unix process session and fstat. SetupSupport.exe.config maps
   kernel32.dll to this library with os="!windows", so Windows keeps the real kernel32. */
#include <stdint.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t low, high; } FileTime;
/* The NativeInfo layout that SetupSupport.cs declares. */
typedef struct { uint32_t attributes; FileTime creation, access, write; uint32_t volume, size_high, size_low, links, index_high, index_low; } NativeInfo;

/* Windows file times count 100 ns steps from 1601-01-01; 11644473600 s lie between then and 1970. */
static FileTime file_time(struct timespec t) {
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100;
    FileTime f = { (uint32_t)v, (uint32_t)(v >> 32) };
    return f;
}

int ProcessIdToSessionId(uint32_t pid, uint32_t *session) {
    pid_t s = getsid((pid_t)pid);
    if (s < 0) return 0;
    *session = (uint32_t)s;
    return 1;
}

/* Mono's file handles are the file descriptors. Attributes: directory 0x10, read-only 0x1, else normal 0x80. */
int GetFileInformationByHandle(intptr_t handle, NativeInfo *info) {
    struct stat st;
    if (fstat((int)handle, &st) != 0) return 0;
    info->attributes = (S_ISDIR(st.st_mode) ? 0x10 : 0) | ((st.st_mode & 0222) ? 0 : 0x1);
    if (info->attributes == 0) info->attributes = 0x80;
    info->creation = file_time(st.st_ctim);
    info->access = file_time(st.st_atim);
    info->write = file_time(st.st_mtim);
    info->volume = (uint32_t)st.st_dev;
    info->size_high = (uint32_t)((uint64_t)st.st_size >> 32);
    info->size_low = (uint32_t)st.st_size;
    info->links = (uint32_t)st.st_nlink;
    info->index_high = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->index_low = (uint32_t)st.st_ino;
    return 1;
}
