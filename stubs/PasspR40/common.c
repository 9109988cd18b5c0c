/* Stand-in for PasspR40.dll: the document folder, the result arena and the MRZ, shared by both sides. */
#include "common.h"
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

void *arena_alloc(Arena *arena, size_t size)
{
    Block *block = calloc(1, sizeof(Block) + size + 1);
    block->next = arena->head;
    arena->head = block;
    return block + 1;
}

void arena_clear(Arena *arena)
{
    while (arena->head) { Block *next = arena->head->next; free(arena->head); arena->head = next; }
}

static int doc_path(const char *name, char *path, size_t size)
{
    const char *dir = getenv("PASSPR40_DOCUMENT");
    return dir && *dir && snprintf(path, size, "%s/%s", dir, name) < (int)size;
}

int doc_has(const char *name)
{
    char path[4096];
    return doc_path(name, path, sizeof path) && access(path, R_OK) == 0;
}

unsigned char *doc_read(Arena *arena, const char *name, size_t *length)
{
    char path[4096];
    FILE *file = doc_path(name, path, sizeof path) ? fopen(path, "rb") : NULL;
    if (!file) return NULL;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    unsigned char *data = arena_alloc(arena, size > 0 ? (size_t)size : 0);
    *length = size > 0 ? fread(data, 1, (size_t)size, file) : 0;
    fclose(file);
    return data;
}

int mrz_compact(const char *text, char out[91])
{
    int n = 0;
    for (; text && *text; text++)
    {
        if (isspace((unsigned char)*text)) continue;
        if (n == 90) return 0;
        out[n++] = (char)toupper((unsigned char)*text);
    }
    out[n] = 0;
    return n == 88 || n == 90 ? n : 0;
}

static void put(MrzField *field, int type, const char *from, int count)
{
    int n = 0;
    field->type = type;
    for (int i = 0; i < count && n < 47; i++) field->value[n++] = from[i] == '<' ? ' ' : from[i];
    while (n > 0 && field->value[n - 1] == ' ') n--;
    field->value[n] = 0;
    int start = 0;
    while (field->value[start] == ' ') start++;
    memmove(field->value, field->value + start, (size_t)(n - start + 1));
}

int mrz_fields(const char *mrz, int length, MrzField f[10])
{
    int td3 = length == 88, count = 0;
    const char *l1 = mrz, *l2 = mrz + (td3 ? 44 : 30), *names = td3 ? l1 + 5 : mrz + 60;
    int names_length = td3 ? 39 : 30;
    const char *split = strstr(names, "<<");
    int surname = split && split - names < names_length ? (int)(split - names) : names_length;
    put(&f[count++], 0, l1, 2);
    put(&f[count++], 1, l1 + 2, 3);
    put(&f[count++], 8, names, surname);
    if (surname + 2 < names_length) put(&f[count++], 9, names + surname + 2, names_length - surname - 2);
    put(&f[count++], 2, td3 ? l2 : l1 + 5, 9);
    put(&f[count++], 26, l2 + (td3 ? 10 : 15), 3);
    put(&f[count++], 5, l2 + (td3 ? 13 : 0), 6);
    put(&f[count++], 12, l2 + (td3 ? 20 : 7), 1);
    put(&f[count++], 3, l2 + (td3 ? 21 : 8), 6);
    put(&f[count], 7, td3 ? l2 + 28 : l1 + 15, td3 ? 14 : 15);
    if (!f[count].value[0] && !td3) put(&f[count], 7, l2 + 18, 11);
    if (f[count].value[0]) count++;
    return count;
}

int mrz_key(const char *mrz, int length, char key[25])
{
    const char *l2 = mrz + (length == 88 ? 44 : 30);
    if (length == 88) { memcpy(key, l2, 10); memcpy(key + 10, l2 + 13, 7); memcpy(key + 17, l2 + 21, 7); }
    else if (length == 90) { memcpy(key, mrz + 5, 10); memcpy(key + 10, l2, 7); memcpy(key + 17, l2 + 8, 7); }
    else return 0;
    key[24] = 0;
    return 1;
}
