/* Stand-in for the document reader SDK PasspR40.dll (shared part): a virtual reader whose document (optical side)
   and chip (RFID side, rfid.c) come from the folder named by the environment variable PASSPR40_DOCUMENT.
   Layout of that folder: stubs/PasspR40/README.md. Structures are the SDK's, packed to 4 as the callers read them. */
#ifndef PASSPR40_COMMON_H
#define PASSPR40_COMMON_H
#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

#pragma pack(push, 4)
typedef struct { uint32_t count; void *items; } ResultList; /* also the list head of text fields and graphics */
typedef struct
{
    uint32_t result_type, light, buffer_length;
    void *buffer;
    uint32_t xml_length;
    void *xml_buffer;
    uint32_t list_index, page_index;
} ResultContainer;
typedef struct
{
    int32_t type, origin_dg, origin_tag, origin_entry, origin_view;
    char name[256];
    int32_t strings_count;
    void *strings;
    int32_t text_length;
    char *text;
    void *mask;
    int32_t validity, in_comparison;
    uint32_t reserved2, reserved3;
} TextField;
typedef struct { int32_t type; char name[256]; int32_t length; void *buffer; } BinaryField;
typedef struct { int32_t type, graphics_type, origin_dg, origin_tag, origin_entry, origin_view, length; void *buffer; } Graphic;
#pragma pack(pop)

/* Blocks handed to the caller live in an arena until the side clears it (next read, document done, free). */
typedef struct Block { struct Block *next; } Block;
typedef struct { Block *head; } Arena;
void *arena_alloc(Arena *arena, size_t size); /* zeroed */
void arena_clear(Arena *arena);

/* A file of the document folder, whole and NUL-terminated, in the arena; NULL when missing. */
unsigned char *doc_read(Arena *arena, const char *name, size_t *length);
int doc_has(const char *name);

/* MRZ: TD3 (2 x 44) or TD1 (3 x 30) text, whitespace dropped; returns its length (88 or 90) or 0. */
int mrz_compact(const char *text, char out[91]);
/* The MRZ's text fields under the SDK's field types (0 class, 1 issuer, 2 number, 3 expiry, 5 birth, 7 personal
   number, 8 surname, 9 given names, 12 sex, 26 nationality); '<' becomes a space. Returns the count (<= 10). */
typedef struct { int type; char value[48]; } MrzField;
int mrz_fields(const char *mrz, int length, MrzField fields[10]);
/* The access key data of an MRZ: document number, birth and expiry, each with its check digit (24 chars). */
int mrz_key(const char *mrz, int length, char key[25]);
#endif
