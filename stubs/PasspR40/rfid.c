/* Stand-in for PasspR40.dll, RFID side: one virtual reader with one chip whose data groups come from the document
   folder (README.md): answers the _RFID_* calls of the RFID worker and of DalviVia's chip probes. BAC opens the chip
   with the MRZ key, PACE with the CAN (can.txt) or the MRZ key; a wrong key is refused with ERR_ACCESS_DENIED. */
#include "common.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define OK 1u
#define ALREADY 2u
#define ERR_NO_CHIP 0x80010001u
#define ERR_NOT_AVAILABLE 0x80010002u
#define ERR_INVALID_PARAMETER 0x80010004u
#define ERR_ACCESS_DENIED 0x86000001u /* security manager: the key does not open the chip */

enum
{
    GET_COUNT = 1, GET_CURRENT = 2, SET_CURRENT = 3, READ_PROTOCOL4 = 5, SET_CRYPT_KEY = 8, DOCUMENT_DONE = 10,
    IS_DOCUMENT = 11, SET_PROCESSING_AMENDMENT = 120, SET_DETECTION_MODE = 129, SESSION_OPEN = 4096,
    SESSION_SELECT_APPLICATION = 4097, SESSION_ACCESS_CONTROL = 4098, SESSION_READ_FILE = 4099,
    SESSION_CLOSE = 4102, SESSION_SET_ACCESS_KEY = 4104, SESSION_SET_TERMINAL = 4105, SESSION_SET_PROCEDURE = 4106
};
enum { RAW_DATA = 101, TEXT_DATA = 102, ORIGINAL_GRAPHICS = 105, PORTRAIT_FIELD = 201, GRAPHICS_JPEG = 2 };
enum { KEY_MRZ = 1, KEY_CAN = 2, ACCESS_PACE = 2 };
/* Session block as the caller reads it: SDK version, root files (EF.CardAccess), applications, last status. */
enum { S_VERSION = 4, S_ROOT = 308, S_APPS = 316, S_STATUS = 344, S_SIZE = 352, APP_FILES = 88, F_TYPE = 20,
       F_LENGTH = 40, F_DATA = 44, CARD_ACCESS = 200 };
#define AT(block, offset, type) (*(type *)((unsigned char *)(block) + (offset)))

static const int groups[] = { 1, 2, 11, 12, 13 };
static const unsigned char emrtd_aid[] = { 0xA0, 0x00, 0x00, 0x02, 0x47, 0x10, 0x01 };
/* SecurityInfos with one PACEInfo: id-PACE-ECDH-GM-AES-CBC-CMAC-128, version 2, parameter 13. */
static const unsigned char card_access[] = { 0x31, 0x14, 0x30, 0x12, 0x06, 0x0A, 0x04, 0x00, 0x7F, 0x00, 0x07, 0x02,
                                             0x02, 0x04, 0x02, 0x02, 0x02, 0x01, 0x02, 0x02, 0x01, 0x0D };

static int initialized, current = -1, opened, key_type;
static uint32_t read_mask; /* data groups read in this document cycle, bit n-1 for DGn */
static char key[128];
static unsigned char *session;
static Arena results;

static uint32_t bit(int dg) { return 1u << (dg - 1); }

static int chip_mrz(char mrz[91])
{
    Arena scratch = { 0 };
    size_t length;
    unsigned char *text = doc_read(&scratch, "dg1.txt", &length);
    int n = mrz_compact((const char *)text, mrz);
    arena_clear(&scratch);
    return n;
}

static int key_opens(int type, const char *secret)
{
    char mrz[91], given[91], chip[25], wanted[25];
    if (type == KEY_CAN)
    {
        Arena scratch = { 0 };
        size_t length;
        char *can = (char *)doc_read(&scratch, "can.txt", &length);
        while (can && length && (unsigned char)can[length - 1] <= ' ') can[--length] = 0;
        int same = can && length && strcmp(can, secret) == 0;
        arena_clear(&scratch);
        return same;
    }
    int n = chip_mrz(mrz), m = mrz_compact(secret, given);
    return type == KEY_MRZ && mrz_key(mrz, n, chip) && mrz_key(given, m, wanted) && strcmp(chip, wanted) == 0;
}

static size_t tlv(unsigned char *out, unsigned tag, const unsigned char *data, size_t n)
{
    size_t i = 0;
    if (tag > 0xFF) out[i++] = (unsigned char)(tag >> 8);
    out[i++] = (unsigned char)tag;
    if (n > 0xFFFF) { out[i++] = 0x83; out[i++] = (unsigned char)(n >> 16); }
    if (n > 0xFF) { if (n <= 0xFFFF) out[i++] = 0x82; out[i++] = (unsigned char)(n >> 8); }
    else if (n > 0x7F) out[i++] = 0x81;
    out[i++] = (unsigned char)n;
    memmove(out + i, data, n);
    return i + n;
}

/* The data group as the chip holds it (DG1 61/5F1F MRZ, DG2 75/5F2E JPEG, DG11-13 6B-6D text); NULL when absent. */
static unsigned char *group(int dg, size_t *length)
{
    char name[16], mrz[91];
    size_t n = 0;
    unsigned char *data;
    if (dg == 1) { n = (size_t)chip_mrz(mrz); data = n ? arena_alloc(&results, n + 16) : NULL; if (data) memcpy(data, mrz, n); }
    else
    {
        snprintf(name, sizeof name, dg == 2 ? "dg2.jpg" : "dg%d.txt", dg);
        unsigned char *file = doc_read(&results, name, &n);
        data = file ? arena_alloc(&results, n + 16) : NULL;
        if (data) memcpy(data, file, n);
    }
    if (!data) return NULL;
    if (dg <= 2) n = tlv(data, dg == 1 ? 0x5F1F : 0x5F2E, data, n);
    *length = tlv(data, dg == 1 ? 0x61 : dg == 2 ? 0x75 : 0x60 + dg, data, n);
    return data;
}

static ResultContainer *container(uint32_t type, void *list, uint32_t count, size_t size)
{
    ResultContainer *c = arena_alloc(&results, sizeof *c);
    ResultList *head = arena_alloc(&results, sizeof *head);
    head->count = count;
    head->items = list;
    c->result_type = type;
    c->buffer = head;
    c->buffer_length = (uint32_t)(sizeof *head + count * size);
    return c;
}

static TextField *text(TextField *fields, int *count, int type, int dg, const char *value)
{
    TextField *f = &fields[(*count)++];
    f->type = type;
    f->origin_dg = dg;
    f->text_length = (int32_t)strlen(value);
    f->text = arena_alloc(&results, (size_t)f->text_length);
    memcpy(f->text, value, (size_t)f->text_length);
    return f;
}

/* Results of the data groups read: raw groups (101), their text fields (102), the DG2 portrait (105). */
static ResultContainer *build(uint32_t type)
{
    int count = 0;
    size_t n;
    if (type == RAW_DATA)
    {
        BinaryField *fields = arena_alloc(&results, 5 * sizeof *fields);
        for (int i = 0; i < 5; i++)
            if ((read_mask & bit(groups[i])) && (fields[count].buffer = group(groups[i], &n)))
            { fields[count].type = groups[i]; fields[count++].length = (int32_t)n; }
        return count ? container(type, fields, (uint32_t)count, sizeof *fields) : NULL;
    }
    if (type == TEXT_DATA)
    {
        TextField *fields = arena_alloc(&results, 256 * sizeof *fields);
        char mrz[91];
        MrzField mf[10];
        int m = (read_mask & 1) ? chip_mrz(mrz) : 0, k = m ? mrz_fields(mrz, m, mf) : 0;
        for (int i = 0; i < k; i++) text(fields, &count, mf[i].type, 1, mf[i].value);
        for (int dg = 11; dg <= 13; dg++)
        {
            char name[16], *line, *save = NULL;
            snprintf(name, sizeof name, "dg%d.txt", dg);
            char *file = (read_mask & bit(dg)) ? (char *)doc_read(&results, name, &n) : NULL;
            for (line = file ? strtok_r(file, "\r\n", &save) : NULL; line && count < 256; line = strtok_r(NULL, "\r\n", &save))
            {
                char *value = strchr(line, '=');
                if (value && atoi(line) > 0) text(fields, &count, atoi(line), dg, value + 1);
            }
        }
        return count ? container(type, fields, (uint32_t)count, sizeof *fields) : NULL;
    }
    if (type == ORIGINAL_GRAPHICS && (read_mask & 2))
    {
        Graphic *g = arena_alloc(&results, sizeof *g);
        g->buffer = doc_read(&results, "dg2.jpg", &n);
        g->type = PORTRAIT_FIELD;
        g->graphics_type = GRAPHICS_JPEG;
        g->origin_dg = 2;
        g->length = (int32_t)n;
        return g->buffer ? container(type, g, 1, sizeof *g) : NULL;
    }
    return NULL;
}

static ResultList *list_new(int capacity)
{
    ResultList *list = arena_alloc(&results, sizeof *list);
    list->items = arena_alloc(&results, (size_t)capacity * sizeof(void *));
    return list;
}

static void list_add(ResultList *list, int type, const void *data, size_t length)
{
    unsigned char *file = arena_alloc(&results, 64);
    AT(file, F_TYPE, int32_t) = type;
    AT(file, F_LENGTH, int32_t) = (int32_t)length;
    AT(file, F_DATA, const void *) = data;
    ((void **)list->items)[list->count++] = file;
}

static void clear_results(void)
{
    session = NULL;
    arena_clear(&results);
}

static void document_done(void)
{
    opened = 0;
    read_mask = 0;
    clear_results();
}

static uint32_t session_command(int command, void *params)
{
    ResultList *files = AT(AT(AT(session, S_APPS, ResultList *)->items, 0, void *), APP_FILES, ResultList *);
    switch (command)
    {
    case SESSION_SET_TERMINAL: return AT(params, 0, uint32_t) - 1u < 2u ? OK : ERR_INVALID_PARAMETER;
    case SESSION_SET_PROCEDURE: return (uintptr_t)params - 1u < 2u ? OK : ERR_INVALID_PARAMETER;
    case SESSION_SET_ACCESS_KEY:
    {
        uint32_t length = AT(params, 16, uint32_t);
        if (length >= sizeof key || !AT(params, 20, char *)) return ERR_INVALID_PARAMETER;
        key_type = (int)AT(params, 4, uint32_t);
        memcpy(key, AT(params, 20, char *), length);
        key[length] = 0;
        return OK;
    }
    case SESSION_ACCESS_CONTROL:
        if (AT(params, 0, int32_t) != ACCESS_PACE) return ERR_INVALID_PARAMETER;
        if (!doc_has("can.txt")) return ERR_NOT_AVAILABLE; /* a BAC-only chip has no PACE */
        if (!AT(session, S_ROOT, ResultList *)->count)
            list_add(AT(session, S_ROOT, ResultList *), CARD_ACCESS, card_access, sizeof card_access);
        opened = key_opens(key_type, key);
        return opened ? OK : ERR_ACCESS_DENIED;
    case SESSION_SELECT_APPLICATION:
        if (AT(params, 0, int32_t) != (int32_t)sizeof emrtd_aid || memcmp((char *)params + 4, emrtd_aid, sizeof emrtd_aid))
            return ERR_NOT_AVAILABLE;
        return opened ? OK : ERR_ACCESS_DENIED;
    case SESSION_READ_FILE:
    {
        unsigned char *fid = AT(params, 0, unsigned char *);
        size_t length;
        int dg = AT(params, 8, int32_t) == 2 && fid[0] == 1 ? fid[1] : 0; /* file id 01 nn: DGnn */
        unsigned char *data = opened && dg ? group(dg, &length) : NULL;
        if (!opened) return ERR_ACCESS_DENIED;
        if (!data) return ERR_NOT_AVAILABLE;
        read_mask |= bit(dg);
        list_add(files, dg, data, length);
        return OK;
    }
    case SESSION_CLOSE: document_done(); return OK;
    }
    return ERR_INVALID_PARAMETER;
}

EXPORT uint32_t _RFID_Initialize(uint32_t startup)
{
    (void)startup;
    if (initialized) return ALREADY;
    initialized = 1;
    return OK;
}

EXPORT uint32_t _RFID_Free(void)
{
    document_done();
    initialized = 0;
    current = -1;
    return OK;
}

EXPORT uint32_t _RFID_ExecuteCommand(int command, void *params, void *result)
{
    char mrz[91];
    switch (command)
    {
    case GET_COUNT: *(int32_t *)result = 1; return OK;
    case GET_CURRENT: *(int32_t *)result = current; return OK;
    case SET_CURRENT:
        if ((uintptr_t)params != 0) return ERR_INVALID_PARAMETER;
        if (current == 0) return ALREADY;
        current = 0;
        return OK;
    case SET_DETECTION_MODE: return OK;
    case IS_DOCUMENT: *(int32_t *)result = chip_mrz(mrz) != 0; return OK;
    case DOCUMENT_DONE: document_done(); return OK;
    case SET_PROCESSING_AMENDMENT: return params && strcmp(params, "SelectMasterFile") == 0 ? OK : ERR_INVALID_PARAMETER;
    case SET_CRYPT_KEY:
        if (!chip_mrz(mrz)) return ERR_NO_CHIP;
        opened = key_opens(KEY_MRZ, params);
        return opened ? OK : ERR_ACCESS_DENIED;
    case READ_PROTOCOL4:
    {
        ResultList *list;
        uint32_t types[] = { RAW_DATA, TEXT_DATA, ORIGINAL_GRAPHICS };
        if (!chip_mrz(mrz)) return ERR_NO_CHIP;
        if (!opened) return ERR_ACCESS_DENIED;
        clear_results();
        read_mask = (uint32_t)(uintptr_t)params;
        list = arena_alloc(&results, sizeof *list);
        list->items = arena_alloc(&results, 3 * sizeof(ResultContainer));
        for (int i = 0; i < 3; i++)
        {
            ResultContainer *c = build(types[i]);
            if (c) ((ResultContainer *)list->items)[list->count++] = *c;
        }
        *(ResultList **)result = list;
        return OK;
    }
    case SESSION_OPEN:
        if (!chip_mrz(mrz)) return ERR_NO_CHIP;
        document_done();
        session = arena_alloc(&results, S_SIZE);
        AT(session, S_VERSION, int32_t) = 3 << 16;
        AT(session, S_ROOT, ResultList *) = list_new(4);
        AT(session, S_APPS, ResultList *) = list_new(1);
        ((void **)AT(session, S_APPS, ResultList *)->items)[0] = arena_alloc(&results, 96);
        AT(session, S_APPS, ResultList *)->count = 1;
        AT(((void **)AT(session, S_APPS, ResultList *)->items)[0], APP_FILES, ResultList *) = list_new(16);
        *(unsigned char **)result = session;
        AT(session, S_STATUS, uint32_t) = OK;
        return OK;
    }
    if (command > SESSION_OPEN && command <= SESSION_SET_PROCEDURE)
    {
        if (!session || result != session) return ERR_INVALID_PARAMETER;
        unsigned char *s = session;
        uint32_t code = session_command(command, params);
        if (command != SESSION_CLOSE) AT(s, S_STATUS, uint32_t) = code;
        return code;
    }
    return ERR_INVALID_PARAMETER;
}

EXPORT void *_RFID_CheckResult(uint32_t type, uint32_t output, void *params)
{
    (void)output;
    (void)params;
    return build(type);
}
