/* Stand-in for the host's native stdmdlbltin.dll, built as libstdmdlbltin.so: not the host's
   library, only its table of configuration variables, enumerated by index and filled through
   cfgvar_define by the host stand-in. */
#include <stdlib.h>
#include <string.h>

typedef struct { char *name, *value; int level, locked; } CfgVar;

static CfgVar *vars;
static int count, capacity;

/* Returns 0 and the entry at index, or -1 (end of table) past the last entry. */
int mdlSystem_getCfgVarByIndex(char **name, char **value, int *level, int *locked, int index)
{
    if (index < 0 || index >= count)
        return -1;
    *name = vars[index].name;
    *value = vars[index].value;
    *level = vars[index].level;
    *locked = vars[index].locked;
    return 0;
}

/* Defines or replaces a variable; a locked variable keeps its value and 1 is returned. */
int cfgvar_define(const char *name, const char *value, int level, int locked)
{
    int i;
    for (i = 0; i < count && strcmp(vars[i].name, name) != 0; i++)
        ;
    if (i == count) {
        if (count == capacity)
            vars = realloc(vars, (capacity = capacity * 2 + 16) * sizeof(CfgVar));
        vars[count].name = strdup(name);
        vars[count++].value = NULL;
    } else if (vars[i].locked) {
        return 1;
    }
    free(vars[i].value);
    vars[i].value = strdup(value);
    vars[i].level = level;
    vars[i].locked = locked;
    return 0;
}
