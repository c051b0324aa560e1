/* Stand-in for the document-store client dmscli.dll, built as libdmscli.so: not the client, only
   the calls that src/ imports, working on a plain text store that DMSCLI_STORE names, loaded on
   first use. Each line of the store is one of these, fields split by |, # for comments:
     datasource|NAME
     folder|PARENT|NO|NAME|DESCRIPTION                (PARENT 0 for a top folder)
     document|GUID|NO|FOLDER|NAME|FILENAME|DESCRIPTION|VERSION|CREATETIME|UPDATETIME|FILEUPDATETIME|LASTCHECKOUT|LOCALPATH
   A property number is the index of its field, as in PWWrapper's enums; LOCALPATH, the working
   copy, is taken from the store's folder when relative. With no store there is no datasource. */
#define _GNU_SOURCE
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { unsigned int d1; unsigned short d2, d3; unsigned char d4[8]; } Guid;
typedef struct { int document; char *f[12]; Guid guid; } Record;

static char *datasource;
static Record *records;
static int count;
static Record **docsel, **projsel;
static int ndocsel, nprojsel;
static Guid *guids;

static void load(void)
{
    static int loaded;
    const char *path = getenv("DMSCLI_STORE");
    char *line = NULL, dir[PATH_MAX], full[PATH_MAX * 2], *slash;
    size_t size = 0;
    FILE *file;

    if (loaded || !path || !(file = fopen(path, "r")))
        return;
    loaded = 1;
    snprintf(dir, sizeof dir, "%s", path);
    slash = strrchr(dir, '/');
    strcpy(slash ? slash + 1 : dir, "");
    while (getline(&line, &size, file) > 0) {
        char *kind, *rest;
        Record r = { 0 };
        int n = 0;
        line[strcspn(line, "\r\n")] = '\0';
        rest = strdup(line);
        kind = strsep(&rest, "|");
        while (rest && n < 12)
            r.f[n++] = strsep(&rest, "|");
        if (strcmp(kind, "datasource") == 0 && n > 0) {
            datasource = r.f[0];
        } else if ((strcmp(kind, "folder") == 0 && n == 4) || (strcmp(kind, "document") == 0 && n == 12)) {
            r.document = kind[0] == 'd';
            if (r.document) {
                sscanf(r.f[0], "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx", &r.guid.d1, &r.guid.d2,
                       &r.guid.d3, &r.guid.d4[0], &r.guid.d4[1], &r.guid.d4[2], &r.guid.d4[3], &r.guid.d4[4],
                       &r.guid.d4[5], &r.guid.d4[6], &r.guid.d4[7]);
                snprintf(full, sizeof full, "%s%s", r.f[11][0] == '/' ? "" : dir, r.f[11]);
                r.f[11] = realpath(full, NULL);
            }
            records = realloc(records, ++count * sizeof(Record));
            records[count - 1] = r;
        }
    }
    fclose(file);
    docsel = malloc((count + 1) * sizeof(Record *));
    projsel = malloc((count + 1) * sizeof(Record *));
    guids = malloc((count + 1) * sizeof(Guid));
}

static Record *folder(int no)
{
    for (int i = 0; i < count; i++)
        if (!records[i].document && atoi(records[i].f[1]) == no)
            return &records[i];
    return NULL;
}

int aaApi_Initialize(int module)
{
    load();
    return 1;
}

int aaApi_GetActiveDatasourceName(char *buffer, int length)
{
    load();
    if (!datasource || (int)strlen(datasource) >= length)
        return 0;
    strcpy(buffer, datasource);
    return 1;
}

int aaApi_GetGuidsFromFileName(Guid **found, int *n, const char *fileName, int validate)
{
    char *path;
    load();
    *n = 0;
    *found = guids;
    if (!(path = realpath(fileName, NULL)))
        return 0;
    for (int i = 0; i < count; i++)
        if (records[i].document && records[i].f[11] && strcmp(records[i].f[11], path) == 0)
            guids[(*n)++] = records[i].guid;
    free(path);
    return 1;
}

int aaApi_SelectDocument(int projectNo, int documentNo)
{
    load();
    ndocsel = 0;
    for (int i = 0; i < count; i++)
        if (records[i].document && atoi(records[i].f[2]) == projectNo && atoi(records[i].f[1]) == documentNo)
            docsel[ndocsel++] = &records[i];
    return ndocsel;
}

int aaApi_GUIDSelectDocument(const Guid *guid)
{
    load();
    ndocsel = 0;
    for (int i = 0; i < count; i++)
        if (records[i].document && memcmp(&records[i].guid, guid, sizeof(Guid)) == 0)
            docsel[ndocsel++] = &records[i];
    return ndocsel;
}

/* Selects the documents of a folder whose name, file name, description and version match those
   of the arguments that are not null. */
int aaApi_SelectDocumentsByNameProp(int projectNo, const char *name, const char *fileName, const char *description, const char *version)
{
    const char *wanted[] = { name, fileName, description, version };
    load();
    ndocsel = 0;
    for (int i = 0; i < count; i++) {
        int match = records[i].document && atoi(records[i].f[2]) == projectNo;
        for (int p = 0; p < 4 && match; p++)
            match = !wanted[p] || strcasecmp(wanted[p], records[i].f[3 + p]) == 0;
        if (match)
            docsel[ndocsel++] = &records[i];
    }
    return ndocsel;
}

const char *aaApi_GetDocumentStringProperty(int property, int index)
{
    return index >= 0 && index < ndocsel && property >= 0 && property < 11 ? docsel[index]->f[property] : NULL;
}

int aaApi_GetDocumentNumericProperty(int property, int index)
{
    const char *value = aaApi_GetDocumentStringProperty(property, index);
    return value ? atoi(value) : 0;
}

int aaApi_SelectProject(int projectNo)
{
    Record *r;
    load();
    nprojsel = 0;
    if ((r = folder(projectNo)))
        projsel[nprojsel++] = r;
    return nprojsel;
}

int aaApi_SelectChildProjects(int parentNo)
{
    load();
    nprojsel = 0;
    for (int i = 0; i < count; i++)
        if (!records[i].document && atoi(records[i].f[0]) == parentNo)
            projsel[nprojsel++] = &records[i];
    return nprojsel;
}

const char *aaApi_GetProjectStringProperty(int property, int index)
{
    return index >= 0 && index < nprojsel && property >= 0 && property < 4 ? projsel[index]->f[property] : NULL;
}

int aaApi_GetProjectNumericProperty(int property, int index)
{
    const char *value = aaApi_GetProjectStringProperty(property, index);
    return value ? atoi(value) : 0;
}

/* Writes the names, or the descriptions, of the folders from the top down to projectNo, joined
   with separator; fails when the folder is unknown or the buffer too short. */
int aaApi_GetProjectNamePath(int projectNo, int useDescription, char separator, char *buffer, int length)
{
    Record *r, *parent;
    size_t used;
    load();
    if (!(r = folder(projectNo)))
        return 0;
    parent = folder(atoi(r->f[0]));
    if (!parent)
        buffer[0] = '\0';
    else if (!aaApi_GetProjectNamePath(atoi(parent->f[1]), useDescription, separator, buffer, length))
        return 0;
    used = strlen(buffer);
    if (used + strlen(r->f[useDescription ? 3 : 2]) + 2 > (size_t)length)
        return 0;
    if (parent)
        buffer[used++] = separator;
    strcpy(buffer + used, r->f[useDescription ? 3 : 2]);
    return 1;
}
