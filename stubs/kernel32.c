/* Stand-in for the Windows kernel32.dll and ntdll.dll functions the program imports, for running
 * it on Linux. Built twice, as kernel32.dll.so and ntdll.dll.so. It reads this machine's real
 * figures from /proc and /sys and acts on real processes; it is not Windows. */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004u
#define STATUS_INVALID_HANDLE 0xC0000008u

typedef struct { uint32_t Length, MemoryLoad; uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual; } MEMORYSTATUSEX;
typedef struct { uint8_t AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag; int32_t BatteryLifeTime, BatteryFullLifeTime; } SYSTEM_POWER_STATUS;
typedef struct { int64_t IdleTime, KernelTime, UserTime, Reserved1[2]; uint32_t Reserved2; } PROCESSOR_PERFORMANCE;
typedef struct { uint32_t dwSize, cntUsage, th32ProcessID; uintptr_t th32DefaultHeapID; uint32_t th32ModuleID, cntThreads, th32ParentProcessID; int32_t pcPriClassBase; uint32_t dwFlags; uint16_t szExeFile[260]; } PROCESSENTRY32W;

/* A process handle is the PID shifted left with the low bit set; a toolhelp snapshot handle is a
 * heap pointer, which is never odd. */
typedef struct { int count, next; PROCESSENTRY32W entries[]; } SNAPSHOT;

void *GetStdHandle(int32_t which) { return which == -11 ? (void *)(intptr_t)3 : NULL; }
int GetConsoleMode(void *handle, uint32_t *mode) { *mode = 0; return handle != NULL && isatty(1); }
int SetConsoleMode(void *handle, uint32_t mode) { (void)mode; return handle != NULL; }

static uint64_t meminfo(const char *key) {
    FILE *f = fopen("/proc/meminfo", "r");
    char name[64]; unsigned long long kib = 0, value;
    if (!f) return 0;
    while (fscanf(f, "%63s %llu kB", name, &value) == 2)
        if (strncmp(name, key, strlen(key)) == 0 && name[strlen(key)] == ':') { kib = value; break; }
    fclose(f);
    return kib * 1024;
}

/* The commit limit on Windows is RAM plus the page file; swap plays the page file here. */
int GlobalMemoryStatusEx(MEMORYSTATUSEX *status) {
    uint64_t total = meminfo("MemTotal"), avail = meminfo("MemAvailable");
    if (status->Length != sizeof(MEMORYSTATUSEX) || total == 0) return 0;
    status->TotalPhys = total;
    status->AvailPhys = avail;
    status->MemoryLoad = (uint32_t)((total - avail) * 100 / total);
    status->TotalPageFile = total + meminfo("SwapTotal");
    status->AvailPageFile = avail + meminfo("SwapFree");
    status->TotalVirtual = status->AvailVirtual = status->AvailExtendedVirtual = 0;
    return 1;
}

static int read_line(const char *path, char *buffer, int size) {
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int ok = fgets(buffer, size, f) != NULL;
    fclose(f);
    return ok;
}

/* 255 means unknown, as on Windows, when no battery or mains supply is listed in /sys. */
int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status) {
    DIR *dir = opendir("/sys/class/power_supply");
    struct dirent *item;
    char path[512], text[64];
    memset(status, 0, sizeof *status);
    status->AcLineStatus = status->BatteryLifePercent = status->BatteryFlag = 255;
    status->BatteryLifeTime = status->BatteryFullLifeTime = -1;
    while (dir && (item = readdir(dir)) != NULL) {
        if (item->d_name[0] == '.') continue;
        snprintf(path, sizeof path, "/sys/class/power_supply/%s/type", item->d_name);
        if (!read_line(path, text, sizeof text)) continue;
        if (strncmp(text, "Battery", 7) == 0) {
            snprintf(path, sizeof path, "/sys/class/power_supply/%s/capacity", item->d_name);
            if (read_line(path, text, sizeof text)) status->BatteryLifePercent = (uint8_t)atoi(text);
        } else if (strncmp(text, "Mains", 5) == 0) {
            snprintf(path, sizeof path, "/sys/class/power_supply/%s/online", item->d_name);
            if (read_line(path, text, sizeof text)) status->AcLineStatus = (uint8_t)atoi(text);
        }
    }
    if (dir) closedir(dir);
    return 1;
}

/* Only class 8, SystemProcessorPerformanceInformation, from the cpuN lines of /proc/stat, in
 * 100 ns ticks; kernel time includes idle time, as on Windows. */
uint32_t NtQuerySystemInformation(int32_t kind, PROCESSOR_PERFORMANCE *info, uint32_t length, uint32_t *returned) {
    FILE *f = fopen("/proc/stat", "r");
    char line[512];
    uint32_t count = 0;
    long tick = 10000000 / sysconf(_SC_CLK_TCK);
    if (kind != 8 || !f) { if (f) fclose(f); return 0xC0000003u; }
    while (fgets(line, sizeof line, f)) {
        unsigned long long user, nice, system, idle, iowait, irq, softirq;
        if (strncmp(line, "cpu", 3) != 0 || !isdigit((unsigned char)line[3])) continue;
        if (sscanf(line, "%*s %llu %llu %llu %llu %llu %llu %llu", &user, &nice, &system, &idle, &iowait, &irq, &softirq) != 7) continue;
        if ((count + 1) * sizeof *info > length) { fclose(f); return STATUS_INFO_LENGTH_MISMATCH; }
        memset(&info[count], 0, sizeof *info);
        info[count].IdleTime = (int64_t)(idle + iowait) * tick;
        info[count].KernelTime = (int64_t)(system + irq + softirq + idle + iowait) * tick;
        info[count].UserTime = (int64_t)(user + nice) * tick;
        count++;
    }
    fclose(f);
    if (returned) *returned = count * sizeof *info;
    return 0;
}

void *OpenProcess(uint32_t access, int inherit, int32_t pid) {
    (void)access; (void)inherit;
    if (pid <= 0 || kill(pid, 0) != 0) { if (pid <= 0) errno = EINVAL; return NULL; }
    return (void *)(((intptr_t)pid << 1) | 1);
}

static uint32_t signal_process(void *handle, int sig) {
    if (((intptr_t)handle & 1) == 0) return STATUS_INVALID_HANDLE;
    return kill((pid_t)((intptr_t)handle >> 1), sig) == 0 ? 0 : 0xC0000022u;
}

uint32_t NtSuspendProcess(void *handle) { return signal_process(handle, SIGSTOP); }
uint32_t NtResumeProcess(void *handle) { return signal_process(handle, SIGCONT); }

int CloseHandle(void *handle) {
    if (handle == NULL) return 0;
    if (((intptr_t)handle & 1) == 0) free(handle);
    return 1;
}

/* Only TH32CS_SNAPPROCESS: every /proc/PID with its parent, thread count and name. */
void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid) {
    DIR *dir = opendir("/proc");
    struct dirent *item;
    int capacity = 256;
    SNAPSHOT *snap = malloc(sizeof *snap + capacity * sizeof(PROCESSENTRY32W));
    (void)pid;
    if (!(flags & 2) || !dir || !snap) { if (dir) closedir(dir); free(snap); errno = EINVAL; return (void *)(intptr_t)-1; }
    snap->count = snap->next = 0;
    while ((item = readdir(dir)) != NULL) {
        char path[300], stat[1024], *open, *close;
        int parent = 0, threads = 0;
        if (!isdigit((unsigned char)item->d_name[0])) continue;
        snprintf(path, sizeof path, "/proc/%s/stat", item->d_name);
        if (!read_line(path, stat, sizeof stat) || !(open = strchr(stat, '(')) || !(close = strrchr(stat, ')'))) continue;
        sscanf(close + 2, "%*c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %d", &parent, &threads);
        if (snap->count == capacity) {
            SNAPSHOT *grown = realloc(snap, sizeof *snap + (capacity *= 2) * sizeof(PROCESSENTRY32W));
            if (!grown) break;
            snap = grown;
        }
        PROCESSENTRY32W *entry = &snap->entries[snap->count++];
        memset(entry, 0, sizeof *entry);
        entry->dwSize = sizeof *entry;
        entry->th32ProcessID = (uint32_t)atoi(item->d_name);
        entry->th32ParentProcessID = (uint32_t)parent;
        entry->cntThreads = (uint32_t)threads;
        for (int i = 0; open + 1 + i < close && i < 259; i++) entry->szExeFile[i] = (unsigned char)open[1 + i];
    }
    closedir(dir);
    return snap;
}

static int next_process(SNAPSHOT *snap, PROCESSENTRY32W *entry) {
    if (snap == NULL || ((intptr_t)snap & 1) || entry->dwSize < sizeof *entry) { errno = EINVAL; return 0; }
    if (snap->next >= snap->count) { errno = ENOENT; return 0; }
    *entry = snap->entries[snap->next++];
    return 1;
}

int Process32FirstW(SNAPSHOT *snap, PROCESSENTRY32W *entry) { if (snap) snap->next = 0; return next_process(snap, entry); }
int Process32NextW(SNAPSHOT *snap, PROCESSENTRY32W *entry) { return next_process(snap, entry); }
