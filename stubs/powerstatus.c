/*
 * Stand-in for Windows' GetSystemPowerStatus (kernel32.dll), reached under Mono through the dllmap
 * in InfInstaller.exe.config. It reads Linux's power supplies: $STUB_ROOT/power_supply when that
 * folder exists, else /sys/class/power_supply. A Mains supply online gives Online; Mains supplies
 * all offline give Offline; no Mains supply gives Online with NoSystemBattery, as on a desktop.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    unsigned char ACLineStatus;
    unsigned char BatteryFlag;
    unsigned char BatteryLifePercent;
    unsigned char SystemStatusFlag;
    int BatteryLifeTime;
    int BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

static int read_line(const char *dir, const char *name, const char *file, char *buf, size_t size)
{
    char path[4096];
    FILE *f;
    snprintf(path, sizeof path, "%s/%s/%s", dir, name, file);
    if (!(f = fopen(path, "r"))) return 0;
    if (!fgets(buf, (int)size, f)) buf[0] = '\0';
    fclose(f);
    buf[strcspn(buf, "\r\n")] = '\0';
    return 1;
}

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    char root[4096], buf[64];
    const char *stub = getenv("STUB_ROOT");
    int mains = 0, online = 0;
    struct dirent *entry;
    DIR *dir;

    snprintf(root, sizeof root, "%s/power_supply", stub ? stub : "/tmp/infinstaller-stubs");
    if (!(dir = opendir(root))) dir = opendir(strcpy(root, "/sys/class/power_supply"));
    while (dir && (entry = readdir(dir))) {
        if (entry->d_name[0] == '.' || !read_line(root, entry->d_name, "type", buf, sizeof buf)) continue;
        if (strcmp(buf, "Mains") != 0) continue;
        mains = 1;
        if (read_line(root, entry->d_name, "online", buf, sizeof buf) && atoi(buf) == 1) online = 1;
    }
    if (dir) closedir(dir);

    status->ACLineStatus = (!mains || online) ? 1 : 0;
    status->BatteryFlag = mains ? 255 : 128;
    status->BatteryLifePercent = 255;
    status->SystemStatusFlag = 0;
    status->BatteryLifeTime = -1;
    status->BatteryFullLifeTime = -1;
    return 1;
}
