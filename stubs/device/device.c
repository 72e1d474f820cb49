/*
 * Stand-in for device.dll, the scanner's device module that sits beside the program. It is not the
 * device: it answers the program's XML tasks through the same entry, DeviceEvent, and records them.
 *
 *   Build:  gcc -shared -fPIC -pthread -o <program folder>/device.dll stubs/device/device.c
 *
 * Its files lie beside it:
 *   device.status   the status that interfaceopen answers (success, notconfigured, uninstall, fail,
 *                   ...); success when the file is missing. Every other command answers success.
 *   device.journal  each command it got, a line each: the name, then its arguments as XML.
 *   device.event    while a monitor runs (<name>begin until <name>end or interfaceclose), a name
 *                   written here is sent as <callback><event>NAME</event></callback> to the
 *                   callback of the last registercallback or monitor argument, and the file deleted.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int (*event_callback)(const char *xml, int user_arg);

static char folder[4096];
static event_callback callback;
static int callback_arg;
static pthread_t monitor_thread;
static volatile int monitoring;
static __thread char reply[512];

static void file_path(char *path, size_t size, const char *name)
{
    if (!folder[0]) {
        Dl_info info;
        char *slash;
        dladdr((void *)file_path, &info);
        strncpy(folder, info.dli_fname, sizeof folder - 1);
        slash = strrchr(folder, '/');
        if (slash)
            *slash = 0;
        else
            strcpy(folder, ".");
    }
    snprintf(path, size, "%s/%s", folder, name);
}

/* The first word of a file beside the module, or "" when there is none. */
static void read_word(const char *name, char *word, size_t size)
{
    char path[4200];
    FILE *file;
    word[0] = 0;
    file_path(path, sizeof path, name);
    file = fopen(path, "r");
    if (file) {
        char format[16];
        snprintf(format, sizeof format, "%%%zus", size - 1);
        if (fscanf(file, format, word) != 1)
            word[0] = 0;
        fclose(file);
    }
}

/* The hex number inside <tag>...</tag>, or 0. */
static unsigned long long tag_value(const char *xml, const char *tag)
{
    const char *start = strstr(xml, tag);
    return start ? strtoull(start + strlen(tag), NULL, 16) : 0;
}

static void *monitor_loop(void *unused)
{
    char path[4200];
    file_path(path, sizeof path, "device.event");
    (void)unused;
    while (monitoring) {
        char name[256];
        read_word("device.event", name, sizeof name);
        if (name[0] && unlink(path) == 0 && callback) {
            char xml[400];
            snprintf(xml, sizeof xml, "<callback><event>%s</event></callback>", name);
            callback(xml, callback_arg);
        }
        usleep(50000);
    }
    return NULL;
}

static void monitor_stop(void)
{
    if (monitoring) {
        monitoring = 0;
        pthread_join(monitor_thread, NULL);
    }
}

const char *DeviceEvent(const char *task)
{
    char id[32] = "0", name[128] = "", status[64] = "success", journal[4200];
    const char *p = strstr(task, "id='"), *body, *end;
    char *args, *out;
    size_t n;
    FILE *file;

    if (p)
        sscanf(p + 4, "%31[0-9]", id);
    p = strchr(task, '>');
    p = p ? strchr(p, '<') : NULL;
    if (!p || sscanf(p + 1, "%127[^>]", name) != 1)
        return "<task id='0' reply='0'><reportstatus><status>badvalue</status></reportstatus></task>";

    /* the command's arguments, without the layout */
    body = p + strlen(name) + 2;
    end = strstr(body, "</");
    while (end && strncmp(end + 2, name, strlen(name)) != 0)
        end = strstr(end + 2, "</");
    n = end ? (size_t)(end - body) : strlen(body);
    args = malloc(n + 1);
    for (out = args, p = body; p < body + n; p++)
        if (*p != '\n' && *p != '\t' && *p != '\r')
            *out++ = *p;
    *out = 0;

    file_path(journal, sizeof journal, "device.journal");
    file = fopen(journal, "a");
    if (file) {
        fprintf(file, "%s %s\n", name, args);
        fclose(file);
    }

    if (strstr(args, "<functionptr>")) {
        callback = (event_callback)(uintptr_t)tag_value(args, "<functionptr>");
        callback_arg = (int)tag_value(args, "<userargumentptr>");
    }
    n = strlen(name);
    if (strcmp(name, "interfaceopen") == 0) {
        read_word("device.status", status, sizeof status);
        if (!status[0])
            strcpy(status, "success");
    } else if (n > 5 && strcmp(name + n - 5, "begin") == 0) {
        if (callback && !monitoring) {
            monitoring = 1;
            pthread_create(&monitor_thread, NULL, monitor_loop, NULL);
        }
    } else if ((n > 3 && strcmp(name + n - 3, "end") == 0) || strcmp(name, "interfaceclose") == 0) {
        monitor_stop();
        if (strcmp(name, "interfaceclose") == 0)
            callback = NULL;
    }
    free(args);

    snprintf(reply, sizeof reply, "<task id='%s' reply='%s'><reportstatus><status>%s</status></reportstatus></task>", id, id, status);
    return reply;
}
