/*
 * Stand-in for RealPassSDK.dll, the native SDK of the Torvinix RealPass document reader.
 * Built by 003_Torvinix/Torvinix.csproj with gcc into out/RealPassSDK.dll (an ELF shared object under the name the
 * wrapper's DllImport loads). It answers the RP_* entry points that Torvinix.RealPassSDK and DALVALIX.TorvinixScanner
 * call, for one virtual reader that is plugged in while the environment variable REALPASS_DOCUMENT is set. The
 * document lying on the reader is the folder that variable names; a missing or empty folder means no document.
 *
 * Document folder layout:
 *   mrz.txt        the MRZ lines as the reader's OCR gives them (2 or 3 lines)
 *   doctype        optional: the RP_DOC_TYPE_* number; otherwise from the MRZ (P passport, V visa, else ID card,
 *                  +10 for the e-document when chip data is present)
 *   scan.* ocr.* photo.* ir.* wh.* uv.*   page images (scan, MRZ crop, photo, infrared, white, ultraviolet)
 *   ephoto.* finger1.* finger2.*          images the SDK gives from the chip
 *   dg1.bin .. dg16.bin, com.bin, sod.bin chip data groups as stored on the chip (raw TLV)
 * Images are returned as stored, whatever format is asked. BAC succeeds when the MRZ read by the OCR gives the same
 * key (document number, birth and expiry dates with check digits) as the chip's DG1; AA, CA, PA and TA are not done.
 * RP_CONFIG_TYPE_DOC_DETECT_TIMEOUT is in seconds (0: wait for ever).
 * Init/release and connect/disconnect are counted: the device stays open while one user still holds it.
 * Events go through the message callback: document on/off while detecting, and for a read: read start, OCR,
 * scan, eDoc and read complete, each from the reader's own thread.
 */
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define RP_SUCCESS 0
#define RP_ERROR_NO_DEVICE 1
#define RP_ERROR_NOT_CONNECTED 2
#define RP_ERROR_BUSY 3
#define RP_ERROR_PARAM 4
#define RP_ERROR_NO_DATA 5
#define RP_ERROR_BUFFER 6

#define RP_DEVICE_TYPE_RPN_V03 0x2A
#define MSG_GENERAL 100
#define MSG_DETECT 200
#define MSG_OCR 300
#define MSG_SCAN 400
#define MSG_EDOC 500
enum { E_SUCCESS, E_ERROR, E_NOT_POSSIBLE, E_EXISTED, E_READ, E_NO_DATA };

typedef void (*msg_cb)(int reserved, unsigned int wparam, unsigned int lparam);

/* RP_MRZ_INFO_STRUCT as the wrapper marshals it. */
typedef struct {
	char doc_type[3], issuing[4], name[40], doc_num[10], doc_num_cd[2], doc_num_cdr[2], nationality[4];
	char birth[7], birth_cd[2], birth_cdr[2], sex[2], expiry[7], expiry_cd[2], expiry_cdr[2];
	char optional[16], optional_cd[2], optional_cdr[2], composite_cd[2], composite_cdr[2], optional2[16];
	char surname[40], given[40], nationality_ex[41], birth_ex[9], expiry_ex[9];
	int doc_num_ok, birth_ok, expiry_ok, optional_ok, composite_ok;
} mrz_info;

static const int cfg_type[] = { 0x200, 0x211, 0x221, 0x301, 0x401, 0x411, 0x412, 0x413, 0x421, 0x430, 0x501, 0x502,
	0x511, 0x512, 0x513, 0x514, 0x515, 0x601, 0x701, 0x702 };
static int cfg_val[] = { 2, 0, 0, 1, 1, 1, 1, 1, 0, 0, 1, 0, 1, 0, 0, 1, 0, 0, 0, 0 };
static int cfg_dg[16] = { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };

static int inited, connected, detecting, reading, have_read;
static msg_cb callback;
static pthread_t detect_thread, read_thread;
static int detect_gen;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* What the last read took from the document. */
static char doc_dir[1024];
static char ocr_mrz[3][45];
static int ocr_ok, doc_type, chip_read, bac, dg_status[16];

static int *cfg(int type)
{
	if (type >= 0x520 && type <= 0x52F) return &cfg_dg[type - 0x520];
	for (size_t i = 0; i < sizeof cfg_type / sizeof cfg_type[0]; i++)
		if (cfg_type[i] == type) return &cfg_val[i];
	return NULL;
}

static void post(unsigned int w, unsigned int l)
{
	msg_cb cb = callback;
	if (cb) cb(0, w, l);
}

static const char *document(void) { return getenv("REALPASS_DOCUMENT"); }

static int present(const char *dir)
{
	DIR *d = dir ? opendir(dir) : NULL;
	struct dirent *e;
	int any = 0;
	if (!d) return 0;
	while (!any && (e = readdir(d))) any = strcmp(e->d_name, ".") && strcmp(e->d_name, "..");
	closedir(d);
	return any;
}

/* Reads a whole file of the document folder; the name may be "stem." to take any extension. */
static unsigned char *load(const char *name, long *size)
{
	char path[1300];
	unsigned char *data = NULL;
	size_t n = strlen(name);
	DIR *d = opendir(doc_dir);
	struct dirent *e;
	FILE *f;
	path[0] = 0;
	while (d && (e = readdir(d)))
		if (name[n - 1] == '.' ? !strncmp(e->d_name, name, n) : !strcmp(e->d_name, name)) {
			snprintf(path, sizeof path, "%s/%s", doc_dir, e->d_name);
			break;
		}
	if (d) closedir(d);
	if (!path[0] || !(f = fopen(path, "rb"))) return NULL;
	fseek(f, 0, SEEK_END);
	*size = ftell(f);
	fseek(f, 0, SEEK_SET);
	if (*size > 0 && (data = malloc(*size)) && fread(data, 1, *size, f) != (size_t)*size) {
		free(data);
		data = NULL;
	}
	fclose(f);
	return data;
}

static int copy_out(const unsigned char *data, long size, void *buf, int *bufsize)
{
	if (!data) return RP_ERROR_NO_DATA;
	if (!buf || !bufsize || size > *bufsize) {
		if (bufsize) *bufsize = (int)size;
		return RP_ERROR_BUFFER;
	}
	memcpy(buf, data, size);
	*bufsize = (int)size;
	return RP_SUCCESS;
}

/* ---------------------------------------------------------------- MRZ */

static char check_digit(const char *s, int n)
{
	static const int w[] = { 7, 3, 1 };
	int sum = 0;
	for (int i = 0; i < n; i++) {
		char c = s[i];
		int v = c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'Z' ? c - 'A' + 10 : 0;
		sum += v * w[i % 3];
	}
	return (char)('0' + sum % 10);
}

/* Copies a field: without its '<' fillers, or with space set, fillers as spaces and no trailing ones. */
static void field(char *out, int cap, const char *s, int n, int space)
{
	int k = 0;
	memset(out, 0, cap);
	for (int i = 0; i < n && k < cap - 1; i++)
		if (s[i] != '<' || space) out[k++] = s[i] == '<' ? ' ' : s[i];
	while (k > 0 && out[k - 1] == ' ') out[--k] = 0;
}

static void checked(char *value, int cap, char *cd, char *cdr, int *ok, const char *s, int n)
{
	field(value, cap, s, n, 0);
	cd[0] = s[n];
	cdr[0] = check_digit(s, n);
	*ok = s[n] == cdr[0] || (s[n] == '<' && cdr[0] == '0');
}

static void names(mrz_info *m, const char *s, int n)
{
	char buf[45];
	memcpy(buf, s, n);
	buf[n] = 0;
	char *sep = strstr(buf, "<<");
	if (sep) {
		*sep = 0;
		field(m->given, 40, sep + 2, (int)strlen(sep + 2), 1);
	}
	field(m->surname, 40, buf, (int)strlen(buf), 1);
	snprintf(m->name, 40, "%s%s%s", m->surname, m->given[0] ? " " : "", m->given);
}

static void full_date(char *out, const char *yymmdd, int expiry)
{
	int yy = (yymmdd[0] - '0') * 10 + (yymmdd[1] - '0');
	time_t t = time(NULL);
	int now = gmtime(&t)->tm_year % 100; /* birth years above this one are of the last century */
	snprintf(out, 9, "%s%.6s", expiry || yy <= now ? "20" : "19", yymmdd);
}

static int parse_mrz(const char *l1, const char *l2, const char *l3, mrz_info *m)
{
	size_t n1 = strlen(l1), n2 = strlen(l2);
	char comp[64];
	memset(m, 0, sizeof *m);
	if (n1 == 30 && n2 == 30 && strlen(l3) == 30) { /* TD1, ID card */
		field(m->doc_type, 3, l1, 2, 0);
		field(m->issuing, 4, l1 + 2, 3, 0);
		checked(m->doc_num, 10, m->doc_num_cd, m->doc_num_cdr, &m->doc_num_ok, l1 + 5, 9);
		field(m->optional, 16, l1 + 15, 15, 0);
		checked(m->birth, 7, m->birth_cd, m->birth_cdr, &m->birth_ok, l2, 6);
		field(m->sex, 2, l2 + 7, 1, 0);
		checked(m->expiry, 7, m->expiry_cd, m->expiry_cdr, &m->expiry_ok, l2 + 8, 6);
		field(m->nationality, 4, l2 + 15, 3, 0);
		field(m->optional2, 16, l2 + 18, 11, 0);
		m->optional_ok = 1;
		snprintf(comp, sizeof comp, "%.25s%.7s%.7s%.11s", l1 + 5, l2, l2 + 8, l2 + 18);
		m->composite_cd[0] = l2[29];
		names(m, l3, 30);
	} else if ((n1 == 44 && n2 == 44) || (n1 == 36 && n2 == 36)) { /* TD3 passport, TD2 */
		int td3 = n1 == 44;
		field(m->doc_type, 3, l1, 2, 0);
		field(m->issuing, 4, l1 + 2, 3, 0);
		names(m, l1 + 5, (int)n1 - 5);
		checked(m->doc_num, 10, m->doc_num_cd, m->doc_num_cdr, &m->doc_num_ok, l2, 9);
		field(m->nationality, 4, l2 + 10, 3, 0);
		checked(m->birth, 7, m->birth_cd, m->birth_cdr, &m->birth_ok, l2 + 13, 6);
		field(m->sex, 2, l2 + 20, 1, 0);
		checked(m->expiry, 7, m->expiry_cd, m->expiry_cdr, &m->expiry_ok, l2 + 21, 6);
		if (td3) checked(m->optional, 16, m->optional_cd, m->optional_cdr, &m->optional_ok, l2 + 28, 14);
		else field(m->optional, 16, l2 + 28, 7, 0), m->optional_ok = 1;
		snprintf(comp, sizeof comp, "%.10s%.7s%.*s", l2, l2 + 13, td3 ? 22 : 14, l2 + 21);
		m->composite_cd[0] = l2[n2 - 1];
	} else
		return RP_ERROR_PARAM;
	m->composite_cdr[0] = check_digit(comp, (int)strlen(comp));
	m->composite_ok = m->composite_cd[0] == m->composite_cdr[0];
	full_date(m->birth_ex, m->birth, 0);
	full_date(m->expiry_ex, m->expiry, 1);
	return RP_SUCCESS;
}

/* DG1 (61 .. 5F1F len MRZ) cut into its lines. */
static int ber_len(const unsigned char *p, long n, long *i)
{
	if (*i >= n) return -1;
	int b = p[(*i)++];
	if (b < 0x80) return b;
	int len = 0;
	for (b &= 0x7F; b-- > 0 && *i < n;) len = len * 256 + p[(*i)++];
	return len;
}

static int chip_mrz(char out[3][45])
{
	long n = 0, i = 1;
	unsigned char *dg1 = load("dg1.bin", &n);
	int len = -1;
	memset(out, 0, 3 * 45);
	if (dg1 && n > 4 && dg1[0] == 0x61 && ber_len(dg1, n, &i) >= 0 && i + 2 < n && dg1[i] == 0x5F && dg1[i + 1] == 0x1F) {
		i += 2;
		len = ber_len(dg1, n, &i);
	}
	int width = len == 90 ? 30 : len == 72 ? 36 : len == 88 ? 44 : 0;
	if (width && i + len <= n)
		for (int k = 0; k < len / width; k++) memcpy(out[k], dg1 + i + k * width, width);
	free(dg1);
	return width ? RP_SUCCESS : RP_ERROR_NO_DATA;
}

/* ---------------------------------------------------------------- reading */

static void read_mrz_text(void)
{
	long n = 0;
	char *text = (char *)load("mrz.txt", &n), *line, *save = NULL;
	int k = 0;
	memset(ocr_mrz, 0, sizeof ocr_mrz);
	if (!text) return;
	text = realloc(text, n + 1);
	text[n] = 0;
	for (line = strtok_r(text, "\r\n", &save); line && k < 3; line = strtok_r(NULL, "\r\n", &save)) {
		size_t len = strlen(line);
		while (len && (line[len - 1] == ' ' || line[len - 1] == '\t')) line[--len] = 0;
		if (len) snprintf(ocr_mrz[k++], 45, "%s", line);
	}
	free(text);
}

static int exists(const char *name)
{
	long n = 0;
	unsigned char *data = load(name, &n);
	free(data);
	return data != NULL;
}

static void *read_document(void *arg)
{
	char name[16], chip[3][45];
	long n = 0;
	mrz_info ocr, dg1;
	(void)arg;
	post(MSG_GENERAL, MSG_GENERAL + 11);
	const char *dir = document();
	snprintf(doc_dir, sizeof doc_dir, "%s", present(dir) ? dir : "");
	read_mrz_text();
	ocr_ok = ocr_mrz[0][0] && ocr_mrz[1][0];
	chip_read = 0;
	for (int i = 0; i < 16; i++) {
		snprintf(name, sizeof name, "dg%d.bin", i + 1);
		chip_read |= exists(name);
	}
	char *type = (char *)load("doctype", &n);
	if (type) type = realloc(type, n + 1), type[n] = 0;
	doc_type = type ? atoi(type) : !ocr_ok ? 0 : ocr_mrz[0][0] == 'P' ? 3 : ocr_mrz[0][0] == 'V' ? 4 : 5;
	if (!type && chip_read && doc_type != 4 && doc_type) doc_type += 10;
	free(type);
	have_read = 1;
	if (*cfg(0x301)) post(MSG_OCR, MSG_OCR + (ocr_ok ? 1 : 2));
	if (*cfg(0x401))
		post(MSG_SCAN, MSG_SCAN + (exists("scan.") || exists("wh.") || exists("ir.") || exists("uv.") ? 1 : 2));
	if (*cfg(0x501) && chip_read && ocr_ok) {
		post(MSG_EDOC, MSG_EDOC + 21);
		bac = chip_mrz(chip) == RP_SUCCESS && parse_mrz(ocr_mrz[0], ocr_mrz[1], ocr_mrz[2], &ocr) == RP_SUCCESS
			&& parse_mrz(chip[0], chip[1], chip[2], &dg1) == RP_SUCCESS && !strcmp(ocr.doc_num, dg1.doc_num)
			&& ocr.doc_num_cd[0] == dg1.doc_num_cd[0] && !strcmp(ocr.birth, dg1.birth) && !strcmp(ocr.expiry, dg1.expiry)
			? E_SUCCESS : E_ERROR;
		for (int i = 0; i < 16; i++) {
			snprintf(name, sizeof name, "dg%d.bin", i + 1);
			dg_status[i] = bac != E_SUCCESS || !cfg_dg[i] ? E_NOT_POSSIBLE : exists(name) ? E_SUCCESS : E_NO_DATA;
		}
		post(MSG_EDOC, MSG_EDOC + (bac == E_SUCCESS ? 1 : 2));
	} else
		chip_read = 0;
	if (*cfg(0x501) && !chip_read) post(MSG_EDOC, MSG_EDOC + 12);
	pthread_mutex_lock(&lock);
	reading = 0;
	pthread_mutex_unlock(&lock);
	post(MSG_GENERAL, MSG_GENERAL + 12);
	return NULL;
}

static void *detect(void *arg)
{
	int was = 0, waited = 0, timeout = *cfg(0x211) * 1000, gen = (int)(long)arg;
	while (detecting && gen == detect_gen) {
		int now = present(document());
		if (now != was) post(MSG_DETECT, MSG_DETECT + (now ? 2 : 1));
		was = now;
		if (!now && timeout > 0 && (waited += 100) >= timeout) {
			detecting = 0; /* the application may start detecting again from the message */
			pthread_detach(pthread_self());
			post(MSG_DETECT, MSG_DETECT + 5);
			break;
		}
		if (now) waited = 0;
		usleep(100 * 1000);
	}
	return NULL;
}

/* ---------------------------------------------------------------- entry points */

int RP_InitSDK(int reserved, int *device_type)
{
	(void)reserved;
	if (device_type) *device_type = document() ? RP_DEVICE_TYPE_RPN_V03 : 0;
	if (!document()) return RP_ERROR_NO_DEVICE;
	inited++;
	return RP_SUCCESS;
}

int RP_Connect(int reserved, void *window)
{
	(void)reserved, (void)window;
	if (!inited || !document()) return RP_ERROR_NO_DEVICE;
	connected++;
	return RP_SUCCESS;
}

int RP_SetMessageCallback(msg_cb cb)
{
	callback = cb;
	return RP_SUCCESS;
}

int RP_StopDocDetect(void)
{
	if (!detecting) return RP_SUCCESS;
	detecting = 0;
	if (pthread_equal(pthread_self(), detect_thread)) pthread_detach(detect_thread);
	else pthread_join(detect_thread, NULL);
	return RP_SUCCESS;
}

int RP_Disconnect(void)
{
	if (!connected) return RP_ERROR_NOT_CONNECTED;
	if (--connected) return RP_SUCCESS;
	RP_StopDocDetect();
	while (reading && !pthread_equal(pthread_self(), read_thread)) usleep(10 * 1000);
	post(MSG_GENERAL, MSG_GENERAL + 2);
	return RP_SUCCESS;
}

int RP_ReleaseSDK(void)
{
	if (inited > 1) return inited--, RP_SUCCESS;
	if (connected) connected = 1, RP_Disconnect();
	inited = 0;
	callback = NULL;
	return RP_SUCCESS;
}

int RP_GetDeviceSN(char *sn)
{
	const char *serial = getenv("REALPASS_SERIAL");
	if (!connected) return RP_ERROR_NOT_CONNECTED;
	snprintf(sn, 21, "%s", serial && *serial ? serial : "RPNV3-000001");
	return RP_SUCCESS;
}

int RP_SetConfiguration(int type, int value)
{
	int *slot = cfg(type);
	if (!slot) return RP_ERROR_PARAM;
	*slot = value;
	return RP_SUCCESS;
}

int RP_GetConfiguration(int type, int *value)
{
	int *slot = cfg(type);
	if (!connected) return RP_ERROR_NOT_CONNECTED;
	if (!slot || !value) return RP_ERROR_PARAM;
	*value = *slot;
	return RP_SUCCESS;
}

int RP_StartDocDetect(int mode)
{
	(void)mode;
	if (!connected) return RP_ERROR_NOT_CONNECTED;
	if (detecting) return RP_ERROR_BUSY;
	detecting = 1;
	if (pthread_create(&detect_thread, NULL, detect, (void *)(long)++detect_gen)) return detecting = 0, RP_ERROR_BUSY;
	return RP_SUCCESS;
}

int RP_ReadDoc(void)
{
	if (!connected) return RP_ERROR_NOT_CONNECTED;
	pthread_mutex_lock(&lock);
	int busy = reading;
	reading = 1;
	pthread_mutex_unlock(&lock);
	if (busy) return RP_ERROR_BUSY;
	if (pthread_create(&read_thread, NULL, read_document, NULL)) return reading = 0, RP_ERROR_BUSY;
	pthread_detach(read_thread);
	return RP_SUCCESS;
}

int RP_GetDocType(int *type)
{
	if (!have_read) return RP_ERROR_NO_DATA;
	*type = doc_type;
	return RP_SUCCESS;
}

int RP_GetMRZTextEx(char *l1, char *l2, char *l3)
{
	if (!have_read || !ocr_ok) return RP_ERROR_NO_DATA;
	strcpy(l1, ocr_mrz[0]), strcpy(l2, ocr_mrz[1]), strcpy(l3, ocr_mrz[2]);
	return RP_SUCCESS;
}

int RP_ParsingMRZ(const char *l1, const char *l2, const char *l3, mrz_info *info)
{
	return parse_mrz(l1, l2, l3, info);
}

int RP_GetImage(int type, int format, void *buf, int *size, int ratio)
{
	static const char *stems[] = { "scan.", "ocr.", "photo.", "ir.", "wh.", "uv.", "ephoto.", "finger1.", "finger2." };
	long n = 0;
	(void)format, (void)ratio;
	if (!have_read || type < 0 || type > 8) return RP_ERROR_NO_DATA;
	if ((type == 3 && !*cfg(0x411)) || (type == 4 && !*cfg(0x412)) || (type == 5 && !*cfg(0x413))) return RP_ERROR_NO_DATA;
	if (type >= 6 && (!chip_read || dg_status[type == 6 ? 1 : 2] != E_SUCCESS)) return RP_ERROR_NO_DATA;
	unsigned char *data = load(stems[type], &n);
	int ret = copy_out(data, n, buf, size);
	free(data);
	return ret;
}

int RP_eDoc_GetResult(int *dgx, int *bac_result, int *aa, int *ca, int *pa, int *ta)
{
	if (!have_read || !chip_read) return RP_ERROR_NO_DATA;
	memcpy(dgx, dg_status, sizeof dg_status);
	*bac_result = bac;
	*aa = *ca = *pa = *ta = E_NOT_POSSIBLE;
	return RP_SUCCESS;
}

int RP_eDoc_GetData(int index, void *buf, int *size)
{
	static const char *extra[] = { "com.bin", "sod.bin" };
	char name[16];
	long n = 0;
	if (!have_read || !chip_read || bac != E_SUCCESS || index < 0 || index > 17) return RP_ERROR_NO_DATA;
	if (index < 16) snprintf(name, sizeof name, "dg%d.bin", index + 1);
	else snprintf(name, sizeof name, "%s", extra[index - 16]);
	if (index < 16 && dg_status[index] != E_SUCCESS) return RP_ERROR_NO_DATA;
	unsigned char *data = load(name, &n);
	int ret = copy_out(data, n, buf, size);
	free(data);
	return ret;
}

int RP_eDoc_GetMRZEx(char *l1, char *l2, char *l3)
{
	char lines[3][45];
	if (!have_read || !chip_read || dg_status[0] != E_SUCCESS || chip_mrz(lines)) return RP_ERROR_NO_DATA;
	strcpy(l1, lines[0]), strcpy(l2, lines[1]), strcpy(l3, lines[2]);
	return RP_SUCCESS;
}
