/*
 * Stand-in for the Windows service control manager (advapi32.dll), written
 * from the calls of ServiceManager.cs: Mono loads it as libadvapi32.so.
 * The registered services are kept in a text file, one line a service:
 * short name, display name, binary path and start name, split by tabs.
 * The file is $SCM_DATABASE, else /var/tmp/scm-services.txt. A failure
 * returns NULL or 0 and leaves its Windows error code in errno, where
 * Marshal.GetLastWin32Error reads it under Mono.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_EXISTS 1073
#define LINE_SIZE 4096

typedef struct {
    char name[LINE_SIZE]; /* empty for the manager itself */
} handle_t;

static const char *database(void)
{
    const char *path = getenv("SCM_DATABASE");
    return path ? path : "/var/tmp/scm-services.txt";
}

/* Whether line holds the service name. */
static int names(const char *line, const char *name)
{
    size_t length = strlen(name);
    return strncmp(line, name, length) == 0 && line[length] == '\t';
}

static int exists(const char *name)
{
    char line[LINE_SIZE];
    int found = 0;
    FILE *file = fopen(database(), "r");
    if (!file)
        return 0;
    while (!found && fgets(line, sizeof line, file))
        found = names(line, name);
    fclose(file);
    return found;
}

static handle_t *open_handle(const char *name)
{
    handle_t *handle = calloc(1, sizeof *handle);
    if (handle)
        snprintf(handle->name, sizeof handle->name, "%s", name);
    return handle;
}

void *OpenSCManager(const char *machine_name, const char *database_name, int desired_access)
{
    (void)machine_name; (void)database_name; (void)desired_access;
    return open_handle("");
}

void *CreateService(handle_t *manager, const char *service_name, const char *display_name,
    int desired_access, int service_type, int start_type, int error_control,
    const char *binary_path, const char *load_order_group, int tag_id,
    const char *dependencies, const char *start_name, const char *password)
{
    FILE *file;
    (void)manager; (void)desired_access; (void)service_type; (void)start_type;
    (void)error_control; (void)load_order_group; (void)tag_id; (void)dependencies; (void)password;
    if (exists(service_name)) {
        errno = ERROR_SERVICE_EXISTS;
        return NULL;
    }
    file = fopen(database(), "a");
    if (!file)
        return NULL;
    fprintf(file, "%s\t%s\t%s\t%s\n", service_name, display_name ? display_name : service_name,
        binary_path, start_name ? start_name : "LocalSystem");
    if (fclose(file) != 0)
        return NULL;
    return open_handle(service_name);
}

void *OpenService(handle_t *manager, const char *service_name, int desired_access)
{
    (void)manager; (void)desired_access;
    if (!exists(service_name)) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return NULL;
    }
    return open_handle(service_name);
}

int DeleteService(handle_t *service)
{
    char line[LINE_SIZE], temp[LINE_SIZE];
    FILE *file, *kept;
    snprintf(temp, sizeof temp, "%s.new", database());
    file = fopen(database(), "r");
    if (!file) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return 0;
    }
    kept = fopen(temp, "w");
    if (!kept) {
        fclose(file);
        return 0;
    }
    while (fgets(line, sizeof line, file))
        if (!names(line, service->name))
            fputs(line, kept);
    fclose(file);
    if (fclose(kept) != 0 || rename(temp, database()) != 0)
        return 0;
    return 1;
}

int CloseServiceHandle(handle_t *handle)
{
    free(handle);
    return 1;
}
