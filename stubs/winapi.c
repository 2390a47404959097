/*
 * Stand-in for the Windows DLLs that the engine calls (rstrtmgr.dll, Shlwapi.dll, Shell32.dll,
 * kernel32.dll), for running it under Mono on Linux. Mono reaches it through the dllmap in
 * InstallerRunner.exe.config. Only the members the engine calls are here:
 *   Restart Manager: RmStartSession, RmRegisterResources, RmGetList, RmEndSession - the processes
 *     that hold a registered file open, read from /proc/<pid>/fd.
 *   Shlwapi: StrFormatByteSize ("532 bytes", "1.50 MB"), PathMatchSpec ('*' and '?', no case).
 *   kernel32: LoadLibrary and FreeLibrary through dlopen and dlclose.
 *   Shell32: SHChangeNotify does nothing, as there is no shell here to notify.
 * Strings marshalled with CharSet.Unicode arrive as UTF-16; the others as UTF-8.
 */
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_OUTOFMEMORY 14
#define ERROR_MORE_DATA 234

/* ---- Restart Manager ---- */

typedef struct
{
  int32_t dwProcessId;
  uint32_t dwLowDateTime;
  uint32_t dwHighDateTime;
} RM_UNIQUE_PROCESS;

typedef struct
{
  RM_UNIQUE_PROCESS Process;
  uint16_t strAppName[256];
  uint16_t strServiceShortName[64];
  int32_t ApplicationType;
  uint32_t AppStatus;
  uint32_t TSSessionId;
  int32_t bRestartable;
} RM_PROCESS_INFO;

typedef struct Session
{
  uint32_t handle;
  char **files;
  size_t count;
  struct Session *next;
} Session;

static Session *sessions;
static uint32_t lastHandle;

static Session *FindSession(uint32_t handle)
{
  for (Session *s = sessions; s; s = s->next)
    if (s->handle == handle)
      return s;
  return NULL;
}

/* UTF-16 to a newly allocated UTF-8 string. */
static char *Utf16ToUtf8(const uint16_t *src)
{
  size_t len = 0;
  while (src[len])
    len++;

  char *out = malloc(len * 3 + 1), *p = out;
  if (!out)
    return NULL;

  for (size_t i = 0; i < len; i++)
  {
    uint32_t c = src[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < len && src[i + 1] >= 0xDC00 && src[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (src[++i] - 0xDC00);

    if (c < 0x80)
      *p++ = (char) c;
    else if (c < 0x800)
    {
      *p++ = (char) (0xC0 | c >> 6);
      *p++ = (char) (0x80 | (c & 0x3F));
    }
    else if (c < 0x10000)
    {
      *p++ = (char) (0xE0 | c >> 12);
      *p++ = (char) (0x80 | (c >> 6 & 0x3F));
      *p++ = (char) (0x80 | (c & 0x3F));
    }
    else
    {
      *p++ = (char) (0xF0 | c >> 18);
      *p++ = (char) (0x80 | (c >> 12 & 0x3F));
      *p++ = (char) (0x80 | (c >> 6 & 0x3F));
      *p++ = (char) (0x80 | (c & 0x3F));
    }
  }
  *p = 0;
  return out;
}

int RmStartSession(uint32_t *pSessionHandle, int dwSessionFlags, const void *strSessionKey)
{
  Session *s = calloc(1, sizeof(Session));
  if (!s)
    return ERROR_OUTOFMEMORY;

  s->handle = ++lastHandle;
  s->next = sessions;
  sessions = s;
  *pSessionHandle = s->handle;
  return ERROR_SUCCESS;
}

int RmRegisterResources(uint32_t handle, uint32_t nFiles, const uint16_t **rgsFilenames, uint32_t nApplications,
                        const RM_UNIQUE_PROCESS *rgApplications, uint32_t nServices, const uint16_t **rgsServiceNames)
{
  Session *s = FindSession(handle);
  if (!s)
    return ERROR_INVALID_HANDLE;

  char **files = realloc(s->files, (s->count + nFiles) * sizeof(char *));
  if (!files && s->count + nFiles)
    return ERROR_OUTOFMEMORY;
  s->files = files;

  for (uint32_t i = 0; i < nFiles; i++)
    if ((s->files[s->count] = Utf16ToUtf8(rgsFilenames[i])))
      s->count++;

  return ERROR_SUCCESS;
}

/* True when one of the process's open descriptors points at a file of the session. */
static int HoldsFile(const char *pid, char **paths, size_t count)
{
  char dirPath[64];
  snprintf(dirPath, sizeof dirPath, "/proc/%s/fd", pid);

  DIR *dir = opendir(dirPath);
  if (!dir)
    return 0;

  int found = 0;
  struct dirent *entry;
  while (!found && (entry = readdir(dir)))
  {
    char linkPath[320], target[PATH_MAX];
    snprintf(linkPath, sizeof linkPath, "%s/%s", dirPath, entry->d_name);

    ssize_t len = readlink(linkPath, target, sizeof target - 1);
    if (len <= 0)
      continue;
    target[len] = 0;

    for (size_t i = 0; i < count && !found; i++)
      found = paths[i] && strcmp(paths[i], target) == 0;
  }

  closedir(dir);
  return found;
}

int RmGetList(uint32_t handle, uint32_t *pnProcInfoNeeded, uint32_t *pnProcInfo, RM_PROCESS_INFO *rgAffectedApps,
              uint32_t *lpdwRebootReasons)
{
  Session *s = FindSession(handle);
  if (!s)
    return ERROR_INVALID_HANDLE;

  /* Files are resolved on every call, since they may be created after they are registered. */
  char **paths = calloc(s->count + 1, sizeof(char *));
  for (size_t i = 0; i < s->count; i++)
    paths[i] = realpath(s->files[i], NULL);

  uint32_t needed = 0;
  DIR *proc = opendir("/proc");
  struct dirent *entry;
  while (proc && (entry = readdir(proc)))
  {
    if (!isdigit((unsigned char) entry->d_name[0]) || !HoldsFile(entry->d_name, paths, s->count))
      continue;

    if (rgAffectedApps && needed < *pnProcInfo)
    {
      RM_PROCESS_INFO *info = &rgAffectedApps[needed];
      memset(info, 0, sizeof *info);
      info->Process.dwProcessId = atoi(entry->d_name);
    }
    needed++;
  }
  if (proc)
    closedir(proc);

  for (size_t i = 0; i < s->count; i++)
    free(paths[i]);
  free(paths);

  *pnProcInfoNeeded = needed;
  *lpdwRebootReasons = 0;
  if (needed > *pnProcInfo || (needed && !rgAffectedApps))
    return ERROR_MORE_DATA;

  *pnProcInfo = needed;
  return ERROR_SUCCESS;
}

int RmEndSession(uint32_t handle)
{
  for (Session **p = &sessions; *p; p = &(*p)->next)
    if ((*p)->handle == handle)
    {
      Session *s = *p;
      *p = s->next;
      for (size_t i = 0; i < s->count; i++)
        free(s->files[i]);
      free(s->files);
      free(s);
      return ERROR_SUCCESS;
    }

  return ERROR_INVALID_HANDLE;
}

/* ---- Shlwapi ---- */

/* Three significant digits, cut rather than rounded: "532 bytes", "1.50 MB", "15.2 KB", "123 GB". */
int64_t StrFormatByteSize(int64_t fileSize, char *buffer, int bufferSize)
{
  static const char *units[] = {"KB", "MB", "GB", "TB", "PB", "EB"};

  if (fileSize < 1024)
    snprintf(buffer, bufferSize, "%lld bytes", (long long) fileSize);
  else
  {
    long double value = fileSize;
    int unit = -1;
    while (value >= 1024 && unit < 5)
    {
      value /= 1024;
      unit++;
    }

    if (value < 10)
      snprintf(buffer, bufferSize, "%d.%02d %s", (int) value, (int) (value * 100) % 100, units[unit]);
    else if (value < 100)
      snprintf(buffer, bufferSize, "%d.%d %s", (int) value, (int) (value * 10) % 10, units[unit]);
    else
      snprintf(buffer, bufferSize, "%d %s", (int) value, units[unit]);
  }

  return (int64_t) (intptr_t) buffer;
}

static int Match(const char *str, const char *spec)
{
  for (; *spec; spec++, str++)
  {
    if (*spec == '*')
    {
      /* '*' takes any run of characters, backslashes included. */
      for (const char *rest = str;; rest++)
      {
        if (Match(rest, spec + 1))
          return 1;
        if (!*rest)
          return 0;
      }
    }

    if (!*str || (*spec != '?' && tolower((unsigned char) *spec) != tolower((unsigned char) *str)))
      return 0;
  }

  return !*str;
}

int PathMatchSpec(const char *str, const char *spec)
{
  return str && spec && Match(str, spec);
}

/* ---- kernel32 ---- */

typedef struct Library
{
  void *handle;
  struct Library *next;
} Library;

static Library *libraries;

void *LoadLibrary(const char *path)
{
  void *handle = dlopen(path, RTLD_NOW);
  if (!handle)
    return NULL;

  Library *lib = malloc(sizeof(Library));
  if (lib)
  {
    lib->handle = handle;
    lib->next = libraries;
    libraries = lib;
  }
  return handle;
}

/* Each load is freed once; freeing a handle with no load left fails, as it does on Windows. */
int FreeLibrary(void *handle)
{
  for (Library **p = &libraries; *p; p = &(*p)->next)
    if ((*p)->handle == handle)
    {
      Library *lib = *p;
      *p = lib->next;
      free(lib);
      return dlclose(handle) == 0;
    }

  return 0;
}

/* ---- Shell32 ---- */

void SHChangeNotify(uint32_t wEventId, uint32_t uFlags, const void *dwItem1, const void *dwItem2)
{
}
