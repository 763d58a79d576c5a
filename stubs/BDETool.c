/* Stand-in for BDETool.dll, the native helper that edits the Borland Database Engine's
   configuration, which can't be had off Windows. BDE's configuration is stood in for by the
   text file IDAPI32.CFG in the current folder: one NODE=VALUE line per setting, NODE being
   the setting's path in BDE's configuration tree. */
#include <stdio.h>
#include <string.h>

#define CFG "IDAPI32.CFG"

static int isNode(const char *line, const char *node)
{
    size_t length = strlen(node);
    return strncmp(line, node, length) == 0 && line[length] == '=';
}

/* Sets node to value: replaces its line, keeps every other line, makes the file where it is missing. */
static void setValue(const char *node, const char *value)
{
    char line[1024];
    int found = 0;
    FILE *in = fopen(CFG, "r"), *out = fopen(CFG ".new", "w");
    while (in && fgets(line, sizeof line, in)) {
        if (isNode(line, node)) {
            snprintf(line, sizeof line, "%s=%s\n", node, value);
            found = 1;
        }
        fputs(line, out);
    }
    if (!found)
        fprintf(out, "%s=%s\n", node, value);
    if (in)
        fclose(in);
    fclose(out);
    rename(CFG ".new", CFG);
}

/* Reads the alias's PATH into line; returns it, or NULL where the alias or the file is not there. */
static const char *aliasPath(const char *alias, char *line, int size)
{
    char node[512];
    const char *path = NULL;
    FILE *in = fopen(CFG, "r");
    snprintf(node, sizeof node, "DATABASES\\%s\\DB INFO\\PATH", alias);
    while (!path && in && fgets(line, size, in)) {
        if (isNode(line, node)) {
            line[strcspn(line, "\r\n")] = '\0';
            path = line + strlen(node) + 1;
        }
    }
    if (in)
        fclose(in);
    return path;
}

void setNetDir(const char *sValue)
{
    setValue("DRIVERS\\PARADOX\\INIT\\NET DIR", sValue);
}

/* 0x5BDE is the location that BDE needs on Windows Vista and later. */
void setSharedMemLocation(void)
{
    setValue("SYSTEM\\INIT\\SHAREDMEMLOCATION", "0x5BDE");
}

int pathSize(const char *alias)
{
    char line[1024];
    const char *path = aliasPath(alias, line, sizeof line);
    return path ? (int)strlen(path) + 1 : 0;
}

void getAliasPath(const char *alias, char *pathBuffer)
{
    char line[1024];
    const char *path = aliasPath(alias, line, sizeof line);
    if (path)
        strcpy(pathBuffer, path);
}
