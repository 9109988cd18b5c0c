/* Stand-in for PasspR40.dll, optical side: one virtual reader whose glass holds the document of the folder named by
   PASSPR40_DOCUMENT (README.md). A watcher thread raises document presence (notify 2) through the callback set by
   _SetCallbackFunc; Process decodes the page images (libjpeg) into DIBs and gives the MRZ, visual OCR, document type
   and portrait results the SDK would give. Answers 0 (done) or 1 (already done); errors are 0x8000000x. */
#include "common.h"
#include <stdio.h>
#include <jpeglib.h>
#include <pthread.h>
#include <setjmp.h>
#include <string.h>
#include <unistd.h>

#define SUCCESS 0
#define ALREADY 1
#define ERR_NOT_INITIALIZED 0x80000001
#define ERR_NOT_CONNECTED 0x80000002
#define ERR_INVALID_PARAMETER 0x80000004
#define ERR_NO_DOCUMENT 0x80000006

enum
{
    DEVICE_COUNT = 1, DEVICE_FEATURES = 2, DEVICE_CONNECT = 5, DEVICE_DISCONNECT = 6, LIGHTS_CLEAR = 7, LIGHTS_ADD = 8,
    PLAY_SOUND = 15, LIGHTS_DEFAULT = 22, LIGHTS_COUNT = 23, LIGHTS_ITEM = 24, PROCESS = 25, FORMAT_COUNT = 26,
    FORMAT_NAME = 27, FORMAT_SELECT = 28, SDK_CAPABILITIES = 30, CHECK_RESULT_HEIGHT = 46
};
enum { RAW_IMAGE = 1, MRZ_TEXT = 3, GRAPHICS = 6, DOCUMENT_TYPE = 9, VISUAL_TEXT = 17, PORTRAIT_FIELD = 201 };
enum { MODE_VISUAL_GRAPHICS = 4, MODE_IMAGES = 8, MODE_DOCUMENT_TYPE = 32, MODE_MRZ = 64, MODE_VISUAL_TEXT = 128 };
enum { OUT_FILE = 4, OUT_XML = 0x10000, OUT_BUFFER = 0x20000 };
enum { LIGHT_VIS = 6, LIGHT_IR = 24, LIGHT_UV = 128, LIGHTS = LIGHT_VIS | LIGHT_IR | LIGHT_UV };

typedef void (*Notify)(intptr_t code, intptr_t value);
typedef struct { void *bmi, *bits; } RawImage; /* the DIB: BITMAPINFOHEADER and bottom-up BGR rows */
typedef struct { uint32_t light; unsigned char *jpeg, *dib; size_t jpeg_length, dib_length; RawImage raw; } Page;

static const char *formats[] = { ".BMP", ".JPG" };
static const uint32_t features[4] = { 0x4E20, LIGHTS, 1, 0 }; /* model, lights, serial, features */
static int initialized, connected, format, lights[8], light_count, cursor;
static volatile int watching, present;
static volatile Notify notify;
static pthread_t watcher;
static Arena results;
static Page pages[8];
static int page_count;
static ResultContainer mrz, ocr, doctype, graphics;
static Graphic portrait;

static void *watch(void *unused)
{
    for (; watching; usleep(100000))
    {
        int now = doc_has("vis.jpg");
        Notify callback = notify;
        if (now == present) continue;
        present = now;
        if (callback) callback(2, now);
    }
    return unused;
}

static void stop_watching(void)
{
    if (watching) { watching = 0; pthread_join(watcher, NULL); }
}

struct decode_error { struct jpeg_error_mgr mgr; jmp_buf jump; };
static void on_error(j_common_ptr info) { longjmp(((struct decode_error *)info->err)->jump, 1); }

/* An image: its JPEG as given and the BMP (file header, then the DIB) decoded from it. */
static int decode(Page *page, unsigned char *jpeg, size_t length)
{
    struct jpeg_decompress_struct info;
    struct decode_error error;
    page->jpeg = jpeg;
    page->jpeg_length = length;
    if (!jpeg) return 0;
    info.err = jpeg_std_error(&error.mgr);
    error.mgr.error_exit = on_error;
    if (setjmp(error.jump)) { jpeg_destroy_decompress(&info); return 0; }
    jpeg_create_decompress(&info);
    jpeg_mem_src(&info, page->jpeg, (unsigned long)page->jpeg_length);
    jpeg_read_header(&info, TRUE);
    info.out_color_space = JCS_EXT_BGR;
    jpeg_start_decompress(&info);
    uint32_t width = info.output_width, height = info.output_height, stride = (width * 3 + 3) & ~3u;
    page->dib_length = 14 + 40 + (size_t)stride * height;
    page->dib = arena_alloc(&results, page->dib_length);
    unsigned char *file = page->dib, *header = file + 14, *bits = header + 40;
    memcpy(file, "BM", 2);
    *(uint32_t *)(file + 2) = (uint32_t)page->dib_length;
    *(uint32_t *)(file + 10) = 54;
    *(uint32_t *)header = 40;
    *(int32_t *)(header + 4) = (int32_t)width;
    *(int32_t *)(header + 8) = (int32_t)height;
    *(uint16_t *)(header + 12) = 1;
    *(uint16_t *)(header + 14) = 24;
    *(uint32_t *)(header + 20) = stride * height;
    while (info.output_scanline < height)
    {
        JSAMPROW row = bits + (size_t)(height - 1 - info.output_scanline) * stride;
        jpeg_read_scanlines(&info, &row, 1);
    }
    jpeg_finish_decompress(&info);
    jpeg_destroy_decompress(&info);
    page->raw.bmi = header;
    page->raw.bits = bits;
    return 1;
}

static void set_xml(ResultContainer *c, uint32_t type, char *xml)
{
    c->result_type = type;
    c->xml_buffer = xml;
    c->xml_length = xml ? (uint32_t)strlen(xml) : 0;
}

/* The XML given in the folder, or NULL. */
static char *given_xml(const char *name)
{
    size_t length;
    return (char *)doc_read(&results, name, &length);
}

static const char *field_name(int type)
{
    switch (type)
    {
    case 0: return "Document Class Code"; case 1: return "Issuing State Code"; case 2: return "Document Number";
    case 3: return "Date of Expiry"; case 5: return "Date of Birth"; case 7: return "Personal Number";
    case 8: return "Surname"; case 9: return "Given Names"; case 12: return "Sex"; default: return "Nationality Code";
    }
}

/* The MRZ result of mrz.txt: its fields and the MRZ lines (field 51), one line a row. */
static char *mrz_xml(const char *text)
{
    char line[91], lines[400], *xml = arena_alloc(&results, 4096), *out = lines;
    MrzField fields[10];
    int n = mrz_compact(text, line), count = n ? mrz_fields(line, n, fields) : 0, step = n == 88 ? 44 : 30;
    if (!n) return NULL;
    for (int i = 0; i < n; i++) /* the lines, XML-escaped */
        out += sprintf(out, "%s%s", i && i % step == 0 ? "\n" : "", line[i] == '<' ? "&lt;" : (char[2]){ line[i], 0 });
    int at = sprintf(xml, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<DocVisualExtendedInfo>\n<nFields>%d</nFields>\n", count + 1);
    for (int i = 0; i <= count; i++)
        at += sprintf(xml + at, "<Document_Text_Data_Field><FieldType>%d</FieldType><FieldName>%s</FieldName><Buf_Text>%s</Buf_Text></Document_Text_Data_Field>\n",
                      i < count ? fields[i].type : 51, i < count ? field_name(fields[i].type) : "MRZ Strings", i < count ? fields[i].value : lines);
    strcpy(xml + at, "</DocVisualExtendedInfo>\n");
    return xml;
}

/* The document type found from the MRZ: passport or ID card of the issuer, chip on the main page when it has one. */
static char *doctype_xml(const char *text)
{
    char line[91], *xml = arena_alloc(&results, 512);
    int n = mrz_compact(text, line);
    if (!n) return NULL;
    sprintf(xml, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<DocumentTypeInfo><Document_Candidate><DocumentName>%.3s - %s</DocumentName>"
            "<RFID_Presence>%d</RFID_Presence></Document_Candidate></DocumentTypeInfo>\n",
            line + 2, line[0] == 'P' ? "Passport" : "Id Card", doc_has("dg1.txt"));
    return xml;
}

static uint32_t process(int modes)
{
    size_t length;
    const char *text;
    arena_clear(&results);
    memset(pages, 0, sizeof pages);
    page_count = 0;
    set_xml(&mrz, MRZ_TEXT, NULL); set_xml(&ocr, VISUAL_TEXT, NULL); set_xml(&doctype, DOCUMENT_TYPE, NULL);
    memset(&portrait, 0, sizeof portrait);
    if (!doc_has("vis.jpg")) return ERR_NO_DOCUMENT;
    for (int i = 0; (modes & MODE_IMAGES) && i < light_count; i++)
    {
        unsigned char *jpeg = doc_read(&results, lights[i] & LIGHT_UV ? "uv.jpg" : lights[i] & LIGHT_IR ? "ir.jpg" : "vis.jpg", &length);
        pages[page_count].light = (uint32_t)lights[i];
        if (decode(&pages[page_count], jpeg, length)) page_count++;
    }
    text = (const char *)doc_read(&results, "mrz.txt", &length);
    if (modes & MODE_MRZ) set_xml(&mrz, MRZ_TEXT, doc_has("mrz.xml") ? given_xml("mrz.xml") : mrz_xml(text));
    if (modes & MODE_VISUAL_TEXT) set_xml(&ocr, VISUAL_TEXT, given_xml("ocr.xml"));
    if (modes & MODE_DOCUMENT_TYPE) set_xml(&doctype, DOCUMENT_TYPE, doc_has("doctype.xml") ? given_xml("doctype.xml") : doctype_xml(text));
    if (modes & MODE_VISUAL_GRAPHICS) portrait.buffer = doc_read(&results, "portrait.jpg", &length);
    portrait.type = PORTRAIT_FIELD;
    portrait.length = portrait.buffer ? (int32_t)length : 0;
    return SUCCESS;
}

static int write_file(const char *path, const void *data, size_t length)
{
    FILE *file = path ? fopen(path, "wb") : NULL;
    if (!file) return 0;
    fwrite(data, 1, length, file);
    return fclose(file) == 0;
}

/* An image in the selected format: the page's BMP, or the JPEG as taken. */
static int write_image(const char *path, Page *page)
{
    return format == 0 ? write_file(path, page->dib, page->dib_length) : write_file(path, page->jpeg, page->jpeg_length);
}

EXPORT int _Initialize(void *reserved, void *window)
{
    (void)reserved; (void)window;
    if (initialized) return ALREADY;
    initialized = 1;
    present = 0;
    light_count = format = 0;
    return SUCCESS;
}

EXPORT int _Free(void)
{
    stop_watching();
    notify = NULL;
    connected = initialized = 0;
    arena_clear(&results);
    page_count = 0;
    return SUCCESS;
}

EXPORT void _SetCallbackFunc(void *receive, Notify callback)
{
    (void)receive;
    notify = callback;
}

EXPORT int _ExecuteCommand(int command, void *params, void *result)
{
    intptr_t value = (intptr_t)params;
    if (!initialized) return (int)ERR_NOT_INITIALIZED;
    switch (command)
    {
    case DEVICE_COUNT: *(int32_t *)result = 1; return SUCCESS;
    case DEVICE_FEATURES: if (value != 0) return (int)ERR_INVALID_PARAMETER; *(const void **)result = features; return SUCCESS;
    case DEVICE_CONNECT:
        if (value != 0 && value != -1) return (int)ERR_INVALID_PARAMETER;
        if (connected) return ALREADY;
        connected = watching = 1;
        pthread_create(&watcher, NULL, watch, NULL);
        return SUCCESS;
    case DEVICE_DISCONNECT: if (!connected) return ALREADY; stop_watching(); connected = 0; return SUCCESS;
    case FORMAT_COUNT: *(int32_t *)result = 2; return SUCCESS;
    case FORMAT_NAME: if (value < 0 || value > 1) return (int)ERR_INVALID_PARAMETER; *(const char **)result = formats[value]; return SUCCESS;
    case FORMAT_SELECT: if (value < 0 || value > 1) return (int)ERR_INVALID_PARAMETER; format = (int)value; return SUCCESS;
    case SDK_CAPABILITIES: *(uint32_t *)result = 0x4010; return SUCCESS; /* visual OCR and visual graphics */
    case CHECK_RESULT_HEIGHT: return SUCCESS;
    case LIGHTS_CLEAR: light_count = 0; return SUCCESS;
    case LIGHTS_DEFAULT: lights[0] = LIGHT_VIS; lights[1] = LIGHT_IR; lights[2] = LIGHT_UV; light_count = 3; return SUCCESS;
    case LIGHTS_COUNT: *(int32_t *)result = light_count; return SUCCESS;
    case LIGHTS_ITEM: if (value < 0 || value >= light_count) return (int)ERR_INVALID_PARAMETER; *(int32_t *)result = lights[value]; return SUCCESS;
    case LIGHTS_ADD:
        if (!value || (value & ~LIGHTS) || light_count == 8) return (int)ERR_INVALID_PARAMETER;
        for (int i = 0; i < light_count; i++) if (lights[i] == value) return ALREADY;
        lights[light_count++] = (int)value;
        return SUCCESS;
    }
    if (!connected) return (int)ERR_NOT_CONNECTED;
    if (command == PLAY_SOUND) return SUCCESS;
    if (command == PROCESS) return (int)process((int)value);
    return (int)ERR_INVALID_PARAMETER;
}

EXPORT uint32_t _ResultTypeAvailable(int type)
{
    switch (type)
    {
    case RAW_IMAGE: return (uint32_t)page_count;
    case MRZ_TEXT: return mrz.xml_buffer != NULL;
    case VISUAL_TEXT: return ocr.xml_buffer != NULL;
    case DOCUMENT_TYPE: return doctype.xml_buffer != NULL;
    case GRAPHICS: return portrait.buffer != NULL;
    }
    return 0;
}

EXPORT void *_CheckResult(int type, int index, int output, void *params)
{
    ResultContainer *c = type == MRZ_TEXT ? &mrz : type == VISUAL_TEXT ? &ocr : type == DOCUMENT_TYPE ? &doctype : NULL;
    if (c) return c->xml_buffer && (!(output & OUT_FILE) || write_file(params, c->xml_buffer, c->xml_length)) ? c : NULL;
    if (type == GRAPHICS && portrait.buffer)
    {
        static ResultList list;
        list.count = 1;
        list.items = &portrait;
        graphics.result_type = GRAPHICS;
        graphics.buffer = &list;
        graphics.buffer_length = sizeof list + sizeof portrait;
        cursor = 0;
        return &graphics;
    }
    if (type != RAW_IMAGE || index < 0 || index >= page_count) return NULL;
    Page *page = &pages[index];
    c = arena_alloc(&results, sizeof *c);
    c->result_type = RAW_IMAGE;
    c->light = page->light;
    c->buffer_length = sizeof page->raw;
    c->buffer = &page->raw;
    return !(output & OUT_FILE) || write_image(params, page) ? c : NULL;
}

/* The next graphic field of a graphics list, written to a file or handed in a container; -1 past the last. */
EXPORT int _CheckResultFromList(void *list, int output, void *params)
{
    ResultList *fields = list ? ((ResultContainer *)list)->buffer : NULL;
    if (!fields || cursor >= (int)fields->count) return -1;
    Graphic *field = &((Graphic *)fields->items)[cursor++];
    if (output & OUT_FILE)
    {
        Page page = { .jpeg = field->buffer, .jpeg_length = (size_t)field->length };
        if (format != 0 || decode(&page, page.jpeg, page.jpeg_length)) write_image(params, &page);
    }
    else if ((output & OUT_BUFFER) && params)
    {
        ResultContainer *c = params;
        c->result_type = GRAPHICS;
        c->buffer = field->buffer;
        c->buffer_length = (uint32_t)field->length;
    }
    return field->type;
}
