/* Stand-in for the kernel32 calls that src/SharedMemory.cs makes, for Linux. A named file
 * mapping is a POSIX shared memory object and a named mutex a POSIX named semaphore of value 1.
 * A failure returns 0 and leaves errno as the failing call set it. Security attributes are not
 * kept, and a section is always read-write and backed by memory, as the class asks for. */
#include <errno.h>
#include <fcntl.h>
#include <semaphore.h>
#include <stdint.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MAX_HANDLES 64

/* A handle is its slot's index plus one: a mapping's descriptor or a mutex's semaphore. */
static struct { int used, fd; sem_t *sem; } handles[MAX_HANDLES];
/* The mapped views, so that UnmapViewOfFile knows their length. */
static struct { void *addr; size_t size; } views[MAX_HANDLES];

static intptr_t add_handle(int fd, sem_t *sem)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (!handles[i].used) {
            handles[i].used = 1; handles[i].fd = fd; handles[i].sem = sem;
            return i + 1;
        }
    errno = EMFILE;
    return 0;
}

static int slot(intptr_t h)
{
    if (h < 1 || h > MAX_HANDLES || !handles[h - 1].used) { errno = EBADF; return -1; }
    return h - 1;
}

/* "Local\Jack_Speech" becomes "/Local_Jack_Speech": a POSIX name holds no further '/'. */
static void posix_name(const char *name, char *out)
{
    *out++ = '/';
    for (; *name; name++) *out++ = (*name == '\\' || *name == '/') ? '_' : *name;
    *out = 0;
}

intptr_t CreateFileMapping(intptr_t hFile, int lpAttributes, uint32_t flProtect,
                           uint32_t dwMaximumSizeHigh, uint32_t dwMaximumSizeLow, const char *lpName)
{
    char name[strlen(lpName) + 2];
    off_t size = ((off_t)dwMaximumSizeHigh << 32) | dwMaximumSizeLow;
    struct stat st;
    posix_name(lpName, name);
    int fd = shm_open(name, O_RDWR | O_CREAT, 0666);
    if (fd < 0) return 0;
    if (fstat(fd, &st) < 0 || (st.st_size < size && ftruncate(fd, size) < 0)) {
        int e = errno; close(fd); errno = e;
        return 0;
    }
    intptr_t h = add_handle(fd, NULL);
    if (!h) close(fd), errno = EMFILE;
    return h;
}

void *MapViewOfFile(intptr_t hFileMappingObject, uint32_t dwDesiredAccess, uint32_t dwFileOffsetHigh,
                    uint32_t dwFileOffsetLow, uint32_t dwNumberOfBytesToMap)
{
    int i = slot(hFileMappingObject), v = 0;
    if (i < 0 || handles[i].sem) { errno = EBADF; return NULL; }
    while (v < MAX_HANDLES && views[v].addr) v++;
    if (v == MAX_HANDLES) { errno = EMFILE; return NULL; }
    int prot = PROT_READ | ((dwDesiredAccess & 0x02) ? PROT_WRITE : 0);
    off_t offset = ((off_t)dwFileOffsetHigh << 32) | dwFileOffsetLow;
    void *addr = mmap(NULL, dwNumberOfBytesToMap, prot, MAP_SHARED, handles[i].fd, offset);
    if (addr == MAP_FAILED) return NULL;
    views[v].addr = addr; views[v].size = dwNumberOfBytesToMap;
    return addr;
}

int UnmapViewOfFile(void *map)
{
    for (int v = 0; v < MAX_HANDLES; v++)
        if (map && views[v].addr == map) {
            views[v].addr = NULL;
            return munmap(map, views[v].size) == 0;
        }
    errno = EINVAL;
    return 0;
}

int CloseHandle(intptr_t hObject)
{
    int i = slot(hObject);
    if (i < 0) return 0;
    handles[i].used = 0;
    return (handles[i].sem ? sem_close(handles[i].sem) : close(handles[i].fd)) == 0;
}

intptr_t CreateMutex(intptr_t lpSecurityAttributes, int initialOwner, const char *name)
{
    char posix[strlen(name) + 2];
    posix_name(name, posix);
    sem_t *sem = sem_open(posix, O_CREAT, 0666, 1);
    if (sem == SEM_FAILED) return 0;
    if (initialOwner) sem_wait(sem);
    intptr_t h = add_handle(-1, sem);
    if (!h) sem_close(sem), errno = EMFILE;
    return h;
}

intptr_t ReleaseMutex(intptr_t hObject)
{
    int i = slot(hObject);
    if (i < 0 || !handles[i].sem) { errno = EBADF; return 0; }
    return sem_post(handles[i].sem) == 0;
}

/* Returns WAIT_OBJECT_0 once the mutex is taken, WAIT_TIMEOUT or WAIT_FAILED; -1 waits without end. */
uint32_t WaitForSingleObject(intptr_t hHandle, int dwMilliseconds)
{
    int i = slot(hHandle), r;
    if (i < 0 || !handles[i].sem) { errno = EBADF; return 0xFFFFFFFF; }
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    t.tv_sec += dwMilliseconds / 1000;
    t.tv_nsec += (dwMilliseconds % 1000) * 1000000L;
    if (t.tv_nsec >= 1000000000L) t.tv_sec++, t.tv_nsec -= 1000000000L;
    do r = dwMilliseconds == -1 ? sem_wait(handles[i].sem) : sem_timedwait(handles[i].sem, &t);
    while (r < 0 && errno == EINTR);
    return r == 0 ? 0 : errno == ETIMEDOUT ? 0x102 : 0xFFFFFFFF;
}
