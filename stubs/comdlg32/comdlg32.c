/* Stand-in for Windows' comdlg32.dll file dialogs (GetOpenFileName/GetSaveFileName) as WindowsFileBrowser calls them:
   it plays the user at the dialog in initialDir. Save accepts the proposed name (defExt added when it has none);
   Open picks the first file, by name, matching the filter's first pattern, or cancels (0) when none does. */
#define _GNU_SOURCE
#include <dirent.h>
#include <fnmatch.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct {
    int structSize; void *dlgOwner, *instance; const char *filter, *customFilter; int maxCustFilter, filterIndex;
    char *file; int maxFile; char *fileTitle; int maxFileTitle; const char *initialDir, *title; int flags;
    short fileOffset, fileExtension; const char *defExt; void *custData, *hook; const char *templateName;
    void *reservedPtr; int reservedInt, flagsEx;
} OPENFILENAME;

static int answer(OPENFILENAME *o, const char *name, const char *ext) {
    const char *dir = o->initialDir && *o->initialDir ? o->initialDir : ".";
    int n = snprintf(o->file, o->maxFile, "%s/%s%s%s", dir, name, ext ? "." : "", ext ? ext : "");
    return n >= 0 && n < o->maxFile;
}

int GetSaveFileName(OPENFILENAME *o) {
    char name[4096];
    snprintf(name, sizeof name, "%s", o->file ? o->file : "");
    if (!*name) return 0;
    const char *ext = o->defExt && *o->defExt && !strchr(name, '.') ? o->defExt + (*o->defExt == '.') : NULL;
    return answer(o, name, ext);
}

static char pattern[256];
static int matches(const struct dirent *e) {
    return e->d_type != DT_DIR && fnmatch(pattern, e->d_name, FNM_CASEFOLD) == 0;
}

int GetOpenFileName(OPENFILENAME *o) {
    const char *p = o->filter ? o->filter + strlen(o->filter) + 1 : "*";
    snprintf(pattern, sizeof pattern, "%.*s", (int)strcspn(p, ";"), p);
    struct dirent **list;
    int n = scandir(o->initialDir && *o->initialDir ? o->initialDir : ".", &list, matches, alphasort), ok = 0;
    if (n > 0) ok = answer(o, list[0]->d_name, NULL);
    for (int i = 0; i < n; i++) free(list[i]);
    if (n >= 0) free(list);
    return ok;
}
