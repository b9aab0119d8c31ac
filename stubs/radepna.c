/*
 * Stand-in for the streaming client's RadePNA library: the entry points that Lanrora.Streaming
 * calls, working on a local cache folder in place of the client's.
 *
 * The cache is $RADEPNA_CACHE, by default radepna-cache under $TMPDIR (or /tmp). It holds one
 * folder per deployed app, named by the app's BrowserName, with the copied package folder in it
 * and an app.info file: friendly name, initial app, package folder name, deploy time and download
 * percent. A deploy copies one file of the package per RadePNA_DeployStatus call, the package's
 * .profile last. Licence days are counted down from the deploy. RadePNA_RenewOfflineLicense
 * stands for the farm's licence service, and always refuses. Strings cross as UTF-16.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <ftw.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_WRITE_FAULT 29
#define ERROR_NOT_FOUND 1168
/* The first of the codes that the caller takes as permanent: no Target fits. */
#define RADE_NO_BEST_FIT 0x0E000191
#define LICENSE_PERIOD_DAYS 30

typedef uint16_t wchar16;

/* The layout of RadePnaDLL.RADE_OFFLINE_APP. */
typedef struct
{
    wchar16 *pszBrowserName;
    wchar16 *pszFriendlyName;
    wchar16 *pszInitialApp;
    wchar16 *pszFarm;
    wchar16 *pszPkgLocation;
    void *hIcon;
    uint32_t dwLicenseDaysLeft;
    uint32_t dwLicensePeriod;
    uint32_t dwDownloadPercent;
} RADE_OFFLINE_APP;

typedef struct
{
    char friendlyName[PATH_MAX];
    char initialApp[PATH_MAX];
    char package[NAME_MAX + 1];
    long long deployed;
    int percent;
} AppInfo;

typedef struct Deploy
{
    struct Deploy *next;
    char appDir[PATH_MAX];
    char source[PATH_MAX];
    AppInfo info;
    char **files;
    int count;
    int done;
} Deploy;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Deploy *deploys;

static size_t length16(const wchar16 *s)
{
    size_t n = 0;
    while (s[n])
    {
        n++;
    }
    return n;
}

static char *to_utf8(const wchar16 *s, size_t n)
{
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n && s[i]; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80)
        {
            *o++ = (char)c;
        }
        else if (c < 0x800)
        {
            *o++ = (char)(0xC0 | c >> 6);
            *o++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *o++ = (char)(0xE0 | c >> 12);
            *o++ = (char)(0x80 | (c >> 6 & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *o++ = (char)(0xF0 | c >> 18);
            *o++ = (char)(0x80 | (c >> 12 & 0x3F));
            *o++ = (char)(0x80 | (c >> 6 & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

static wchar16 *to_utf16(const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    wchar16 *out = malloc((strlen(s) + 1) * sizeof(wchar16)), *o = out;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        for (; more > 0 && (*p & 0xC0) == 0x80; more--)
        {
            c = c << 6 | (*p++ & 0x3F);
        }
        if (c >= 0x10000)
        {
            c -= 0x10000;
            *o++ = (wchar16)(0xD800 + (c >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        *o++ = (wchar16)c;
    }
    *o = 0;
    return out;
}

static char *read_file(const char *path, size_t *length)
{
    FILE *f = fopen(path, "rb");
    if (!f)
    {
        return NULL;
    }
    size_t size = 0, capacity = 4096, n;
    char *data = malloc(capacity + 2);
    while ((n = fread(data + size, 1, capacity - size, f)) > 0)
    {
        size += n;
        if (size == capacity)
        {
            capacity *= 2;
            data = realloc(data, capacity + 2);
        }
    }
    fclose(f);
    data[size] = data[size + 1] = 0;
    *length = size;
    return data;
}

/* The value of "key=" in text of such lines, copied to value; 0 when the text has no such line. */
static int line_value(const char *text, const char *key, char *value, size_t size)
{
    size_t keyLength = strlen(key);
    for (const char *line = text; line && *line; line = strchr(line, '\n') ? strchr(line, '\n') + 1 : NULL)
    {
        if (strncmp(line, key, keyLength) == 0 && line[keyLength] == '=')
        {
            const char *start = line + keyLength + 1;
            size_t n = strcspn(start, "\r\n");
            if (n >= size)
            {
                n = size - 1;
            }
            memcpy(value, start, n);
            value[n] = 0;
            return 1;
        }
    }
    return 0;
}

static void cache_dir(char *path)
{
    const char *cache = getenv("RADEPNA_CACHE");
    if (cache && *cache)
    {
        snprintf(path, PATH_MAX, "%s", cache);
    }
    else
    {
        const char *tmp = getenv("TMPDIR");
        snprintf(path, PATH_MAX, "%s/radepna-cache", tmp && *tmp ? tmp : "/tmp");
    }
}

static void make_dirs(const char *path)
{
    char partial[PATH_MAX];
    snprintf(partial, sizeof partial, "%s", path);
    for (char *p = partial + 1; *p; p++)
    {
        if (*p == '/')
        {
            *p = 0;
            mkdir(partial, 0755);
            *p = '/';
        }
    }
    mkdir(partial, 0755);
}

/* The app's folder in the cache, found ignoring case, else the one that it would get. */
static int find_app(const char *name, char *path)
{
    char cache[PATH_MAX];
    cache_dir(cache);
    DIR *dir = opendir(cache);
    struct dirent *entry;
    while (dir && (entry = readdir(dir)) != NULL)
    {
        if (strcasecmp(entry->d_name, name) == 0)
        {
            snprintf(path, PATH_MAX, "%s/%s", cache, entry->d_name);
            closedir(dir);
            return 1;
        }
    }
    if (dir)
    {
        closedir(dir);
    }
    snprintf(path, PATH_MAX, "%s/%s", cache, name);
    return 0;
}

static int read_info(const char *appDir, AppInfo *info)
{
    char path[PATH_MAX], number[32];
    size_t length;
    snprintf(path, sizeof path, "%s/app.info", appDir);
    char *text = read_file(path, &length);
    if (!text)
    {
        return 0;
    }
    memset(info, 0, sizeof *info);
    line_value(text, "FriendlyName", info->friendlyName, sizeof info->friendlyName);
    line_value(text, "InitialApp", info->initialApp, sizeof info->initialApp);
    line_value(text, "Package", info->package, sizeof info->package);
    info->deployed = line_value(text, "Deployed", number, sizeof number) ? atoll(number) : 0;
    info->percent = line_value(text, "Percent", number, sizeof number) ? atoi(number) : 0;
    free(text);
    return 1;
}

static int write_info(const char *appDir, const AppInfo *info)
{
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/app.info", appDir);
    FILE *f = fopen(path, "w");
    if (!f)
    {
        return 0;
    }
    fprintf(f, "FriendlyName=%s\nInitialApp=%s\nPackage=%s\nDeployed=%lld\nPercent=%d\n",
            info->friendlyName, info->initialApp, info->package, info->deployed, info->percent);
    return fclose(f) == 0;
}

static int is_profile(const char *name)
{
    size_t n = strlen(name);
    return n >= 8 && strcmp(name + n - 8, ".profile") == 0;
}

/* Adds the files below the package folder to the deploy, the profiles at the end. */
static void collect(Deploy *d, const char *relative)
{
    char path[PATH_MAX], child[PATH_MAX];
    snprintf(path, sizeof path, "%s%s", d->source, relative);
    DIR *dir = opendir(path);
    struct dirent *entry;
    while (dir && (entry = readdir(dir)) != NULL)
    {
        struct stat st;
        if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0)
        {
            continue;
        }
        snprintf(child, sizeof child, "%s/%s", relative, entry->d_name);
        snprintf(path, sizeof path, "%s%s", d->source, child);
        if (stat(path, &st) != 0)
        {
            continue;
        }
        if (S_ISDIR(st.st_mode))
        {
            collect(d, child);
            continue;
        }
        d->files = realloc(d->files, (d->count + 1) * sizeof(char *));
        int at = d->count++;
        if (!is_profile(entry->d_name))
        {
            while (at > 0 && is_profile(d->files[at - 1]))
            {
                d->files[at] = d->files[at - 1];
                at--;
            }
        }
        d->files[at] = strdup(child);
    }
    if (dir)
    {
        closedir(dir);
    }
}

static int copy_file(const char *from, const char *to)
{
    char folder[PATH_MAX], buffer[65536];
    snprintf(folder, sizeof folder, "%s", to);
    *strrchr(folder, '/') = 0;
    make_dirs(folder);
    FILE *in = fopen(from, "rb");
    FILE *out = in ? fopen(to, "wb") : NULL;
    size_t n;
    int ok = in && out;
    while (ok && (n = fread(buffer, 1, sizeof buffer, in)) > 0)
    {
        ok = fwrite(buffer, 1, n, out) == n;
    }
    if (in)
    {
        fclose(in);
    }
    if (out && fclose(out) != 0)
    {
        ok = 0;
    }
    return ok;
}

static int has_target(const char *profile)
{
    for (const char *p = strstr(profile, "<Target"); p; p = strstr(p + 1, "<Target"))
    {
        if (p[7] && strchr(">/ \t\r\n", p[7]))
        {
            return 1;
        }
    }
    return 0;
}

static Deploy *find_deploy(void *handle)
{
    for (Deploy *d = deploys; d; d = d->next)
    {
        if (d == handle)
        {
            return d;
        }
    }
    return NULL;
}

static void free_deploy(Deploy *d)
{
    for (int i = 0; i < d->count; i++)
    {
        free(d->files[i]);
    }
    free(d->files);
    free(d);
}

uint32_t RadePNA_DeployStart(const wchar16 *radFileName, void **handle, int isRadFile)
{
    char *name = to_utf8(radFileName, length16(radFileName)), *rad, *profile;
    char browserName[NAME_MAX + 1], profilePath[PATH_MAX];
    size_t length;
    Deploy *d = calloc(1, sizeof *d);
    *handle = NULL;
    (void)isRadFile;
    rad = read_file(name, &length);
    free(name);
    if (!rad)
    {
        free(d);
        return ERROR_FILE_NOT_FOUND;
    }
    const wchar16 *units = (const wchar16 *)rad;
    size_t count = length / 2;
    if (count > 0 && units[0] == 0xFEFF)
    {
        units++;
        count--;
    }
    char *text = to_utf8(units, count);
    free(rad);
    int ok = line_value(text, "BrowserName", browserName, sizeof browserName)
             && line_value(text, "PackageLocation", profilePath, sizeof profilePath);
    line_value(text, "FriendlyName", d->info.friendlyName, sizeof d->info.friendlyName);
    line_value(text, "InitialApp", d->info.initialApp, sizeof d->info.initialApp);
    free(text);
    profile = ok ? read_file(profilePath, &length) : NULL;
    if (!profile)
    {
        free(d);
        return ERROR_FILE_NOT_FOUND;
    }
    ok = has_target(profile);
    free(profile);
    if (!ok)
    {
        free(d);
        return RADE_NO_BEST_FIT;
    }

    realpath(profilePath, d->source);
    *strrchr(d->source, '/') = 0;
    snprintf(d->info.package, sizeof d->info.package, "%s", strrchr(d->source, '/') + 1);
    d->info.deployed = (long long)time(NULL);
    pthread_mutex_lock(&lock);
    find_app(browserName, d->appDir);
    make_dirs(d->appDir);
    collect(d, "");
    if (!write_info(d->appDir, &d->info))
    {
        pthread_mutex_unlock(&lock);
        free_deploy(d);
        return ERROR_WRITE_FAULT;
    }
    d->next = deploys;
    deploys = d;
    pthread_mutex_unlock(&lock);
    *handle = d;
    return 0;
}

uint32_t RadePNA_DeployStatus(void *handle, uint32_t *percentage)
{
    char from[PATH_MAX], to[PATH_MAX * 2];
    uint32_t rc = 0;
    pthread_mutex_lock(&lock);
    Deploy *d = find_deploy(handle);
    if (!d)
    {
        rc = ERROR_NOT_FOUND;
    }
    else
    {
        if (d->done < d->count)
        {
            snprintf(from, sizeof from, "%s%s", d->source, d->files[d->done]);
            snprintf(to, sizeof to, "%s/%s%s", d->appDir, d->info.package, d->files[d->done]);
            if (copy_file(from, to))
            {
                d->done++;
            }
            else
            {
                rc = ERROR_WRITE_FAULT;
            }
        }
        d->info.percent = d->count == 0 ? 100 : d->done * 100 / d->count;
        write_info(d->appDir, &d->info);
        *percentage = (uint32_t)d->info.percent;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

uint32_t RadePNA_DeployClose(void *handle)
{
    pthread_mutex_lock(&lock);
    Deploy **link = &deploys;
    while (*link && *link != handle)
    {
        link = &(*link)->next;
    }
    Deploy *d = *link;
    if (d)
    {
        *link = d->next;
        free_deploy(d);
    }
    pthread_mutex_unlock(&lock);
    return d ? 0 : ERROR_NOT_FOUND;
}

uint32_t RadePNA_OfflineAppsEnum(RADE_OFFLINE_APP **offlineAppData, uint32_t *count)
{
    char cache[PATH_MAX], appDir[PATH_MAX], folder[PATH_MAX * 2];
    AppInfo info;
    RADE_OFFLINE_APP *apps = NULL;
    uint32_t n = 0;
    pthread_mutex_lock(&lock);
    cache_dir(cache);
    DIR *dir = opendir(cache);
    struct dirent *entry;
    while (dir && (entry = readdir(dir)) != NULL)
    {
        snprintf(appDir, sizeof appDir, "%s/%s", cache, entry->d_name);
        if (entry->d_name[0] == '.' || !read_info(appDir, &info))
        {
            continue;
        }
        long long daysGone = ((long long)time(NULL) - info.deployed) / 86400;
        apps = realloc(apps, (n + 1) * sizeof *apps);
        RADE_OFFLINE_APP *app = &apps[n++];
        memset(app, 0, sizeof *app);
        snprintf(folder, sizeof folder, "%s/%s", appDir, info.package);
        app->pszBrowserName = to_utf16(entry->d_name);
        app->pszFriendlyName = to_utf16(info.friendlyName);
        app->pszInitialApp = to_utf16(info.initialApp);
        app->pszPkgLocation = to_utf16(folder);
        app->dwLicensePeriod = LICENSE_PERIOD_DAYS;
        app->dwLicenseDaysLeft = daysGone >= LICENSE_PERIOD_DAYS ? 0 : (uint32_t)(LICENSE_PERIOD_DAYS - daysGone);
        app->dwDownloadPercent = (uint32_t)info.percent;
    }
    if (dir)
    {
        closedir(dir);
    }
    pthread_mutex_unlock(&lock);
    *offlineAppData = apps;
    *count = n;
    return 0;
}

void RadePNA_OfflineAppsFree(RADE_OFFLINE_APP *offlineAppData, uint32_t count)
{
    for (uint32_t i = 0; i < count; i++)
    {
        free(offlineAppData[i].pszBrowserName);
        free(offlineAppData[i].pszFriendlyName);
        free(offlineAppData[i].pszInitialApp);
        free(offlineAppData[i].pszPkgLocation);
    }
    free(offlineAppData);
}

uint32_t RadePNA_RenewOfflineLicense(const wchar16 *radFileName)
{
    (void)radFileName;
    return ERROR_ACCESS_DENIED;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)st;
    (void)flag;
    (void)ftw;
    return remove(path);
}

uint32_t RadePNA_OfflineAppDelete(const wchar16 *appName)
{
    char *name = to_utf8(appName, length16(appName)), appDir[PATH_MAX];
    pthread_mutex_lock(&lock);
    int found = find_app(name, appDir);
    int ok = found && nftw(appDir, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0;
    pthread_mutex_unlock(&lock);
    free(name);
    return !found ? ERROR_NOT_FOUND : ok ? 0 : ERROR_ACCESS_DENIED;
}
