/* Stand-in for the parts of user32.dll and Kernel32.dll that the code imports, for Mono on Linux:
 * RegisterHotKey/UnregisterHotKey keep a table of registered chords (no key reaches them here;
 * a WM_HOTKEY message must be sent to the window), QueryPerformanceCounter/Frequency read the
 * monotonic clock in nanoseconds. */
#include <pthread.h>
#include <time.h>

#define MAX_HOTKEYS 256

struct hotkey { void *hwnd; int id; unsigned mods; unsigned vk; int used; };
static struct hotkey table[MAX_HOTKEYS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Fails when the chord is taken or the window already uses the id. */
int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    int i, free_slot = -1, ok = 1;
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_HOTKEYS; i++) {
        if (!table[i].used) { if (free_slot < 0) free_slot = i; continue; }
        if ((table[i].mods == mods && table[i].vk == vk) || (table[i].hwnd == hwnd && table[i].id == id))
            ok = 0;
    }
    if (ok && free_slot >= 0) {
        table[free_slot].hwnd = hwnd; table[free_slot].id = id;
        table[free_slot].mods = mods; table[free_slot].vk = vk; table[free_slot].used = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok && free_slot >= 0;
}

/* Fails when the window has no hotkey with that id. */
int UnregisterHotKey(void *hwnd, int id)
{
    int i, found = 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_HOTKEYS && !found; i++) {
        if (table[i].used && table[i].hwnd == hwnd && table[i].id == id) {
            table[i].used = 0;
            found = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}

int QueryPerformanceCounter(long long *count)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count = (long long)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(long long *freq)
{
    *freq = 1000000000LL;
    return 1;
}
