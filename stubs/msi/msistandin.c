/*
 * Stand-in for Windows Installer (msi.dll) and the two Win32 calls the Chainer makes (kernel32
 * MoveFileEx, user32 GetDesktopWindow), for running under Mono on Linux. Not Windows Installer:
 * it keeps products as records in a state folder and installs no files.
 *
 * Packages are read with libmsi. Installed products are plain key=value files named
 * <ProductCode>.product in $MSI_STANDIN_STATE (default /var/tmp/msi-standin). Operations report
 * their standard actions, and an error record for a failure, to the external UI handler and to the
 * log, pausing $MSI_STANDIN_DELAY_MS milliseconds (default 0) after each action. Strings are UTF-8
 * and buffer lengths count bytes; return codes are Windows error numbers.
 */
#include <libmsi.h>
#include <glib.h>
#include <glib/gstdio.h>
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uintptr_t MSIHANDLE;
typedef int (*INSTALLUI_HANDLER_RECORD)(void *context, unsigned messageType, MSIHANDLE record);

enum {
    ERROR_SUCCESS = 0, ERROR_INVALID_HANDLE = 6, ERROR_INVALID_PARAMETER = 87, ERROR_OPEN_FAILED = 110,
    ERROR_MORE_DATA = 234, ERROR_NO_MORE_ITEMS = 259, ERROR_INSTALL_USEREXIT = 1602,
    ERROR_INSTALL_FAILURE = 1603, ERROR_UNKNOWN_PRODUCT = 1605, ERROR_UNKNOWN_FEATURE = 1606,
    ERROR_UNKNOWN_PROPERTY = 1608, ERROR_BAD_QUERY_SYNTAX = 1615, ERROR_INSTALL_ALREADY_RUNNING = 1618,
    ERROR_INSTALL_PACKAGE_OPEN_FAILED = 1619, ERROR_INSTALL_PACKAGE_INVALID = 1620,
    ERROR_INSTALL_LOG_FAILURE = 1622, ERROR_FUNCTION_FAILED = 1627, ERROR_PRODUCT_VERSION = 1638,
    ERROR_INVALID_COMMAND_LINE = 1639
};

#define MSG_ERROR       0x01000000u     /* with MB_OK | MB_ICONERROR (0x10) as its style */
#define MSG_ACTIONSTART 0x08000000u
#define MSG_ACTIONDATA  0x09000000u
#define MSG_PROGRESS    0x0A000000u
#define MSG_INITIALIZE  0x0C000000u
#define MSG_TERMINATE   0x0D000000u
#define MSG_BIT(type)   (1u << ((type) >> 24))
#define IDCANCEL 2
#define INSTALLSTATE_ABSENT 2
#define INSTALLSTATE_LOCAL 3
#define MOVEFILE_REPLACE_EXISTING 1u
#define MOVEFILE_DELAY_UNTIL_REBOOT 4u

/* ---- Handles: databases, views and records share one table ---------------------------------- */

enum { H_DATABASE = 1, H_VIEW, H_RECORD };

typedef struct {
    int kind;
    LibmsiDatabase *db;     /* database, view */
    LibmsiQuery *query;     /* view */
    char **types;           /* view: column types such as "s72", "I2", "V0" */
    guint ntypes;
    gboolean executed;      /* view */
    int count;              /* record: fields 1..count */
    char **fields;          /* record: fields[0..count], field 0 the template; NULL reads as "" */
} Object;

static GRecMutex handle_lock;   /* held by every handle function, never while a handler runs */
static GHashTable *handles;
static MSIHANDLE next_handle = 1;

static MSIHANDLE handle_new(Object *o) {
    g_rec_mutex_lock(&handle_lock);
    if (!handles) handles = g_hash_table_new(NULL, NULL);
    MSIHANDLE h = next_handle++;
    g_hash_table_insert(handles, (gpointer)h, o);
    g_rec_mutex_unlock(&handle_lock);
    return h;
}

static Object *handle_get(MSIHANDLE h, int kind) {
    Object *o = handles && h ? g_hash_table_lookup(handles, (gpointer)h) : NULL;
    return o && o->kind == kind ? o : NULL;
}

static void object_free(Object *o) {
    if (o->query && o->executed) libmsi_query_close(o->query, NULL);
    g_clear_object(&o->query);
    g_clear_object(&o->db);
    g_strfreev(o->types);
    for (int i = 0; o->fields && i <= o->count; i++) g_free(o->fields[i]);
    g_free(o->fields); g_free(o);
}

static Object *object_new(int kind, int count) {
    Object *o = g_new0(Object, 1);
    o->kind = kind;
    o->count = count;
    o->fields = kind == H_RECORD ? g_new0(char *, count + 1) : NULL;
    return o;
}

/* A record with a template in field 0 and count string fields, given after the count. */
static MSIHANDLE record_new(const char *tmpl, int count, ...) {
    Object *o = object_new(H_RECORD, count);
    va_list ap; va_start(ap, count);
    o->fields[0] = g_strdup(tmpl);
    for (int i = 1; i <= count; i++) o->fields[i] = g_strdup(va_arg(ap, const char *));
    va_end(ap);
    return handle_new(o);
}

static const char *field(const Object *r, int i) {
    return i >= 0 && i <= r->count && r->fields[i] ? r->fields[i] : "";
}

/* Field 0 with [n] replaced by field n; an empty field 0 gives "1: v1 2: v2 ". */
static char *record_format(const Object *r) {
    GString *out = g_string_new(NULL);
    const char *p = field(r, 0), *q;
    for (int i = 1; !*p && i <= r->count; i++) g_string_append_printf(out, "%d: %s ", i, field(r, i));
    while (*p) {
        for (q = p + 1; *p == '[' && g_ascii_isdigit(*q); q++) ;
        if (*p == '[' && q > p + 1 && *q == ']') {
            g_string_append(out, field(r, atoi(p + 1)));
            p = q + 1;
        } else {
            g_string_append_c(out, *p++);
        }
    }
    return g_string_free(out, FALSE);
}

/* The Windows buffer convention: *len is the buffer size on entry and the value's length after. */
static int copy_out(const char *value, char *buf, int *len) {
    if (!len) return buf ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
    size_t n = strlen(value);
    if (buf && *len > 0 && n < (size_t)*len) {
        memcpy(buf, value, n + 1); *len = (int)n;
        return ERROR_SUCCESS;
    }
    if (buf && *len > 0) {
        size_t k = (size_t)*len - 1;
        while (k > 0 && ((unsigned char)value[k] & 0xC0) == 0x80)
            k--;                                    /* no cut UTF-8 sequence */
        memcpy(buf, value, k); buf[k] = '\0';
    }
    *len = (int)n;
    return ERROR_MORE_DATA;
}

int MsiCloseHandle(MSIHANDLE handle) {
    if (!handle) return ERROR_SUCCESS;
    g_rec_mutex_lock(&handle_lock);
    Object *o = handles ? g_hash_table_lookup(handles, (gpointer)handle) : NULL;
    if (o) g_hash_table_remove(handles, (gpointer)handle);
    g_rec_mutex_unlock(&handle_lock);
    if (o) object_free(o);
    return o ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

int MsiRecordGetFieldCount(MSIHANDLE record) {
    g_rec_mutex_lock(&handle_lock);
    Object *r = handle_get(record, H_RECORD);
    int n = r ? r->count : -1;
    g_rec_mutex_unlock(&handle_lock);
    return n;
}

int MsiRecordGetString(MSIHANDLE record, int fieldIndex, char *buf, int *len) {
    g_rec_mutex_lock(&handle_lock);
    Object *r = handle_get(record, H_RECORD);
    int rc = r ? copy_out(field(r, fieldIndex), buf, len) : ERROR_INVALID_HANDLE;
    g_rec_mutex_unlock(&handle_lock);
    return rc;
}

int MsiFormatRecord(MSIHANDLE install, MSIHANDLE record, char *buf, int *len) {
    (void)install;          /* no install sessions here: only [n] field references are formatted */
    g_rec_mutex_lock(&handle_lock);
    Object *r = handle_get(record, H_RECORD);
    char *text = r ? record_format(r) : NULL;
    g_rec_mutex_unlock(&handle_lock);
    int rc = text ? copy_out(text, buf, len) : ERROR_INVALID_HANDLE;
    g_free(text);
    return rc;
}

/* ---- Databases and views (libmsi) ----------------------------------------------------------- */

static LibmsiDatabase *open_db(const char *path) {
    GError *error = NULL;
    if (!path || !g_file_test(path, G_FILE_TEST_IS_REGULAR) || g_access(path, R_OK) != 0) return NULL;
    LibmsiDatabase *db = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, &error);
    g_clear_error(&error);
    return db;
}

int MsiOpenDatabase(const char *path, const char *persist, MSIHANDLE *database) {
    if (!path || !database) return ERROR_INVALID_PARAMETER;
    *database = 0;
    if (persist) return ERROR_INVALID_PARAMETER;    /* only MSIDBOPEN_READONLY (0) is served */
    LibmsiDatabase *db = open_db(path);
    if (!db) return ERROR_OPEN_FAILED;
    Object *o = object_new(H_DATABASE, 0);
    o->db = db;
    *database = handle_new(o);
    return ERROR_SUCCESS;
}

int MsiDatabaseOpenView(MSIHANDLE database, const char *query, MSIHANDLE *view) {
    if (!query || !view) return ERROR_INVALID_PARAMETER;
    *view = 0;
    g_rec_mutex_lock(&handle_lock);
    Object *d = handle_get(database, H_DATABASE);
    GError *error = NULL;
    LibmsiQuery *q = d ? libmsi_query_new(d->db, query, &error) : NULL;
    int rc = !d ? ERROR_INVALID_HANDLE : !q ? ERROR_BAD_QUERY_SYNTAX : ERROR_SUCCESS;
    g_clear_error(&error);
    if (q) {
        Object *o = object_new(H_VIEW, 0);
        o->db = g_object_ref(d->db);        /* the view outlives a closed database handle */
        o->query = q;
        LibmsiRecord *types = libmsi_query_get_column_info(q, LIBMSI_COL_INFO_TYPES, &error);
        g_clear_error(&error);
        o->ntypes = types ? libmsi_record_get_field_count(types) : 0;
        o->types = g_new0(char *, o->ntypes + 1);
        for (guint i = 1; i <= o->ntypes; i++) o->types[i - 1] = libmsi_record_get_string(types, i);
        g_clear_object(&types);
        *view = handle_new(o);
    }
    g_rec_mutex_unlock(&handle_lock);
    return rc;
}

int MsiViewExecute(MSIHANDLE view, MSIHANDLE params) {
    g_rec_mutex_lock(&handle_lock);
    Object *v = handle_get(view, H_VIEW), *p = params ? handle_get(params, H_RECORD) : NULL;
    int rc = ERROR_INVALID_HANDLE;
    if (v && (p || !params)) {
        /* always a record: libmsi crashes on a query with markers (?) and no record */
        LibmsiRecord *args = libmsi_record_new(p ? p->count : 0);
        GError *error = NULL;
        for (int i = 1; p && i <= p->count; i++)
            if (p->fields[i]) libmsi_record_set_string(args, i, p->fields[i]);
        if (v->executed) libmsi_query_close(v->query, NULL);
        v->executed = libmsi_query_execute(v->query, args, &error);
        rc = v->executed ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
        g_clear_error(&error); g_object_unref(args);
    }
    g_rec_mutex_unlock(&handle_lock);
    return rc;
}

/* A fetched value as text: integer columns through get_int (get_string would also print them),
   stream columns are not read (get_string gives NULL and a warning for them). */
static char *row_value(LibmsiRecord *row, guint i, const char *type) {
    if (libmsi_record_is_null(row, i)) return NULL;
    switch (g_ascii_tolower(type[0])) {
    case 'i': return g_strdup_printf("%d", libmsi_record_get_int(row, i));
    case 'v': return NULL;
    default:  return libmsi_record_get_string(row, i);
    }
}

int MsiViewFetch(MSIHANDLE view, MSIHANDLE *record) {
    if (!record) return ERROR_INVALID_PARAMETER;
    *record = 0;
    g_rec_mutex_lock(&handle_lock);
    Object *v = handle_get(view, H_VIEW);
    int rc = !v ? ERROR_INVALID_HANDLE : !v->executed ? ERROR_FUNCTION_FAILED : ERROR_SUCCESS;
    GError *error = NULL;
    LibmsiRecord *row = rc ? NULL : libmsi_query_fetch(v->query, &error);
    if (!rc && !row) rc = error ? ERROR_FUNCTION_FAILED : ERROR_NO_MORE_ITEMS;
    if (row) {
        guint n = libmsi_record_get_field_count(row);
        Object *r = object_new(H_RECORD, (int)n);
        for (guint i = 1; i <= n; i++)
            r->fields[i] = row_value(row, i, i <= v->ntypes ? v->types[i - 1] : "s");
        g_object_unref(row);
        *record = handle_new(r);
    }
    g_clear_error(&error);
    g_rec_mutex_unlock(&handle_lock);
    return rc;
}

/* ---- Packages, codes, versions -------------------------------------------------------------- */

typedef struct { const char *path; char *code, *version, *upgrade, *name; GPtrArray *features; } Package;

/* A Property value, the name passed as a parameter of the query. */
static char *db_property(LibmsiDatabase *db, const char *name) {
    GError *error = NULL;
    char *value = NULL;
    LibmsiRecord *arg = libmsi_record_new(1), *row;
    libmsi_record_set_string(arg, 1, name);
    LibmsiQuery *q = libmsi_query_new(db, "SELECT `Value` FROM `Property` WHERE `Property` = ?", &error);
    gboolean run = q && libmsi_query_execute(q, arg, &error);
    if (run && (row = libmsi_query_fetch(q, &error))) {
        value = libmsi_record_get_string(row, 1); g_object_unref(row);
    }
    if (run) libmsi_query_close(q, NULL);
    g_clear_object(&q); g_object_unref(arg); g_clear_error(&error);
    return value;
}

/* A code of the form {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}. */
static gboolean is_guid(const char *s) {
    if (!s || strlen(s) != 38 || s[0] != '{' || s[37] != '}') return FALSE;
    for (int i = 1; i < 37; i++)
        if (i == 9 || i == 14 || i == 19 || i == 24 ? s[i] != '-' : !g_ascii_isxdigit(s[i])) return FALSE;
    return TRUE;
}

/* A product or upgrade code in its recorded form (upper case), or NULL when it is not a GUID. */
static char *norm_code(const char *s) { return is_guid(s) ? g_ascii_strup(s, -1) : NULL; }

static int package_read(Package *p) {
    LibmsiDatabase *db = open_db(p->path);
    GError *error = NULL;
    LibmsiRecord *row;
    if (!db) return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    char *code = db_property(db, "ProductCode"), *upgrade = db_property(db, "UpgradeCode");
    p->code = norm_code(code);
    p->upgrade = g_ascii_strup(upgrade ? upgrade : "", -1);
    p->version = db_property(db, "ProductVersion");
    p->name = db_property(db, "ProductName");
    if (!p->name) p->name = g_strdup("");
    g_free(code); g_free(upgrade);
    p->features = g_ptr_array_new_with_free_func(g_free);
    LibmsiQuery *q = libmsi_query_new(db, "SELECT `Feature` FROM `Feature`", &error);
    if (q && libmsi_query_execute(q, NULL, &error)) {
        while ((row = libmsi_query_fetch(q, &error))) {
            g_ptr_array_add(p->features, libmsi_record_get_string(row, 1)); g_object_unref(row);
        }
        libmsi_query_close(q, NULL);
    }
    g_clear_object(&q); g_clear_error(&error); g_object_unref(db);
    return p->code && p->version && *p->version ? ERROR_SUCCESS : ERROR_INSTALL_PACKAGE_INVALID;
}

static void package_free(Package *p) {
    g_free(p->code); g_free(p->version); g_free(p->upgrade); g_free(p->name);
    g_clear_pointer(&p->features, g_ptr_array_unref);
}

/* Numeric field-by-field comparison of versions such as 1.0.10 and 1.0.9. */
static int version_cmp(const char *a, const char *b) {
    while (*a || *b) {
        char *ea, *eb;
        guint64 x = g_ascii_strtoull(a, &ea, 10), y = g_ascii_strtoull(b, &eb, 10);
        if (x != y) return x < y ? -1 : 1;
        a = strchr(ea, '.') ? strchr(ea, '.') + 1 : ea + strlen(ea);
        b = strchr(eb, '.') ? strchr(eb, '.') + 1 : eb + strlen(eb);
    }
    return 0;
}

/* ---- Feature lists and command lines -------------------------------------------------------- */

static gboolean list_has(GPtrArray *a, const char *s) {
    for (guint i = 0; a && i < a->len; i++)
        if (!strcmp(a->pdata[i], s)) return TRUE;
    return FALSE;
}

static GPtrArray *list_parse(const char *csv) {
    GPtrArray *a = g_ptr_array_new_with_free_func(g_free);
    char **parts = g_strsplit(csv ? csv : "", ",", -1);
    for (char **p = parts; *p; p++)
        if (*g_strstrip(*p) && !list_has(a, *p)) g_ptr_array_add(a, g_strdup(*p));
    g_strfreev(parts);
    return a;
}

static char *list_join(GPtrArray *a) {
    GString *s = g_string_new(NULL);
    for (guint i = 0; i < a->len; i++) g_string_append_printf(s, "%s%s", i ? "," : "", (char *)a->pdata[i]);
    return g_string_free(s, FALSE);
}

/* NAME=value pairs; a value may be quoted, with "" for a literal quote. NULL when malformed. */
static GHashTable *parse_cmdline(const char *cmd) {
    GHashTable *t = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, g_free);
    const char *p = cmd ? cmd : "";
    for (;;) {
        while (g_ascii_isspace(*p)) p++;
        if (!*p) return t;
        const char *name = p, *eq = p;
        while (*eq && *eq != '=' && !g_ascii_isspace(*eq)) eq++;
        if (*eq != '=' || eq == name) break;
        GString *v = g_string_new(NULL);
        gboolean quoted = FALSE;
        for (p = eq + 1; *p && (quoted || !g_ascii_isspace(*p)); p++) {
            if (*p != '"') g_string_append_c(v, *p);
            else if (quoted && p[1] == '"') g_string_append_c(v, *p++);
            else quoted = !quoted;
        }
        if (quoted) { g_string_free(v, TRUE); break; }
        g_hash_table_replace(t, g_strndup(name, eq - name), g_string_free(v, FALSE));
    }
    g_hash_table_unref(t);
    return NULL;
}

/* The features installed once ADDLOCAL and REMOVE (a list or ALL) act on current (NULL for a new
   install, where no ADDLOCAL means all); added and removed get the changes, in package order. */
static int plan_features(GPtrArray *all, GPtrArray *current, GHashTable *props,
                         GPtrArray **result, GPtrArray **added, GPtrArray **removed) {
    const char *add = g_hash_table_lookup(props, "ADDLOCAL"), *rem = g_hash_table_lookup(props, "REMOVE");
    gboolean add_all = current ? add && !strcmp(add, "ALL") : !add || !strcmp(add, "ALL");
    gboolean rem_all = rem && !strcmp(rem, "ALL");
    GPtrArray *adds = list_parse(add_all ? NULL : add), *rems = list_parse(rem_all ? NULL : rem);
    int rc = ERROR_SUCCESS;
    for (guint i = 0; i < adds->len + rems->len; i++)
        if (!list_has(all, i < adds->len ? adds->pdata[i] : rems->pdata[i - adds->len]))
            rc = ERROR_UNKNOWN_FEATURE;
    *result = list_parse(NULL), *added = list_parse(NULL), *removed = list_parse(NULL);
    for (guint i = 0; i < all->len && !rc; i++) {
        const char *f = all->pdata[i];
        gboolean was = list_has(current, f);
        gboolean now = (was || add_all || list_has(adds, f)) && !rem_all && !list_has(rems, f);
        if (now) g_ptr_array_add(*result, g_strdup(f));
        if (now != was) g_ptr_array_add(now ? *added : *removed, g_strdup(f));
    }
    g_ptr_array_unref(adds); g_ptr_array_unref(rems);
    return rc;
}

/* ---- Recorded state ------------------------------------------------------------------------- */

static const char *const product_keys[] = { "ProductCode", "UpgradeCode", "ProductName", "Version",
    "Features", "AllFeatures", "InstallLocation", "LocalPackage", "LastReinstallMode", NULL };

static char *state_file(const char *name, const char *suffix) {
    const char *d = g_getenv("MSI_STANDIN_STATE");
    char *dir = g_strdup(d && *d ? d : "/var/tmp/msi-standin");
    g_mkdir_with_parents(dir, 0755);
    if (!name) return dir;
    char *file = g_strdup_printf("%s/%s%s", dir, name, suffix);
    g_free(dir);
    return file;
}

static GHashTable *product_read(const char *file) {
    char *text, **lines;
    if (!g_file_get_contents(file, &text, NULL, NULL)) return NULL;
    GHashTable *p = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, g_free);
    lines = g_strsplit_set(text, "\r\n", -1);
    for (char **l = lines; *l; l++)
        if (strchr(*l, '='))
            g_hash_table_replace(p, g_strndup(*l, strchr(*l, '=') - *l), g_strdup(strchr(*l, '=') + 1));
    g_strfreev(lines); g_free(text);
    return p;
}

/* The record of an installed product, or NULL (also for a code that is not a GUID). */
static GHashTable *product_load(const char *product) {
    char *code = norm_code(product), *file = code ? state_file(code, ".product") : NULL;
    GHashTable *p = file ? product_read(file) : NULL;
    g_free(code); g_free(file);
    return p;
}

static const char *pget(GHashTable *p, const char *key) {
    const char *v = g_hash_table_lookup(p, key); return v ? v : "";
}

static void pset(GHashTable *p, const char *key, const char *value) {
    g_hash_table_replace(p, g_strdup(key), g_strdup(value ? value : ""));
}

static int product_save(GHashTable *p) {
    GString *s = g_string_new(NULL);
    for (const char *const *k = product_keys; *k; k++) {
        char *v = g_hash_table_lookup(p, *k) ? g_strdelimit(g_strdup(pget(p, *k)), "\r\n", ' ') : NULL;
        if (v) g_string_append_printf(s, "%s=%s\n", *k, v);
        g_free(v);
    }
    char *file = state_file(pget(p, "ProductCode"), ".product");
    gboolean ok = g_file_set_contents(file, s->str, s->len, NULL);
    g_free(file); g_string_free(s, TRUE);
    return ok ? ERROR_SUCCESS : ERROR_INSTALL_FAILURE;
}

static int product_delete(const char *code) {
    char *file = state_file(code, ".product");
    int rc = g_unlink(file) == 0 || errno == ENOENT ? ERROR_SUCCESS : ERROR_INSTALL_FAILURE;
    g_free(file);
    return rc;
}

static gint code_cmp(gconstpointer a, gconstpointer b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* The product codes recorded under an upgrade code, sorted. */
static GPtrArray *related_products(const char *upgrade) {
    GPtrArray *codes = g_ptr_array_new_with_free_func(g_free);
    char *dir = state_file(NULL, NULL);
    GDir *d = g_dir_open(dir, 0, NULL);
    const char *name;
    while (d && *upgrade && (name = g_dir_read_name(d))) {
        char *file = g_build_filename(dir, name, NULL);
        GHashTable *p = g_str_has_suffix(name, ".product") ? product_read(file) : NULL;
        char *code = p ? norm_code(pget(p, "ProductCode")) : NULL;
        if (code && !g_ascii_strcasecmp(pget(p, "UpgradeCode"), upgrade))
            g_ptr_array_add(codes, g_steal_pointer(&code));
        g_free(code); g_free(file); g_clear_pointer(&p, g_hash_table_unref);
    }
    if (d) g_dir_close(d);
    g_free(dir);
    g_ptr_array_sort(codes, code_cmp);
    return codes;
}

/* ---- Operations: sessions, messages, the log ------------------------------------------------ */

G_LOCK_DEFINE_STATIC(config);
static char *log_path;
static unsigned log_mode, log_attributes;
static INSTALLUI_HANDLER_RECORD ui_handler;
static unsigned ui_filter;
static void *ui_context, *ui_window;
static int ui_level = 1;
static gint busy;

typedef struct {
    const char *name;
    FILE *log;
    unsigned log_mode, filter, flush;
    INSTALLUI_HANDLER_RECORD handler;
    void *context;
    unsigned long delay_ms;
    char *outcome;      /* a description of what a successful operation did, for the log */
} Session;

static void log_line(Session *s, const char *format, ...) {
    va_list ap;
    if (!s->log) return;
    va_start(ap, format); vfprintf(s->log, format, ap); va_end(ap);
    fputc('\n', s->log);
    if (s->flush) fflush(s->log);
}

/* One operation at a time, as with Windows Installer's execute mutex. */
static int session_begin(Session *s, const char *name, const char *what, const char *target, const char *cmd) {
    if (!g_atomic_int_compare_and_exchange(&busy, 0, 1)) return ERROR_INSTALL_ALREADY_RUNNING;
    memset(s, 0, sizeof *s);
    s->name = name;
    G_LOCK(config);
    s->handler = ui_handler, s->filter = ui_filter, s->context = ui_context;
    s->log = log_path ? g_fopen(log_path, log_attributes & 1 ? "a" : "w") : NULL;
    s->log_mode = log_mode, s->flush = log_attributes & 2;
    gboolean failed = log_path && !s->log;
    G_UNLOCK(config);
    if (failed) g_atomic_int_set(&busy, 0);
    if (failed) return ERROR_INSTALL_LOG_FAILURE;
    const char *delay = g_getenv("MSI_STANDIN_DELAY_MS");
    s->delay_ms = delay ? strtoul(delay, NULL, 10) : 0;
    GDateTime *now = g_date_time_new_now_local();
    char *stamp = g_date_time_format(now, "%Y-%m-%d %H:%M:%S");
    log_line(s, "=== %s %s: %s '%s', command line '%s' ===", stamp, name, what, target ? target : "",
             cmd ? cmd : "");
    g_free(stamp); g_date_time_unref(now);
    return ERROR_SUCCESS;
}

static gboolean send(Session *s, unsigned type, MSIHANDLE record, const char *kind, const char *text);

static int session_end(Session *s, int rc) {
    const char *text = rc == ERROR_INVALID_PARAMETER ? "invalid parameter"
        : rc == ERROR_INSTALL_USEREXIT ? "cancelled by the user"
        : rc == ERROR_INSTALL_FAILURE ? "the state could not be written"
        : rc == ERROR_UNKNOWN_PRODUCT ? "the product is not installed"
        : rc == ERROR_UNKNOWN_FEATURE ? "a feature of the command line is not in the package"
        : rc == ERROR_INSTALL_PACKAGE_OPEN_FAILED ? "the package could not be opened"
        : rc == ERROR_INSTALL_PACKAGE_INVALID ? "the package lacks ProductCode or ProductVersion"
        : rc == ERROR_PRODUCT_VERSION ? "another version of this product is already installed"
        : rc == ERROR_INVALID_COMMAND_LINE ? "invalid command line" : rc ? "failed" : "completed";
    if (rc && rc != ERROR_INSTALL_USEREXIT) {   /* a failure is reported to the UI first */
        char number[16];
        g_snprintf(number, sizeof number, "%d", rc);
        send(s, MSG_ERROR | 0x10, record_new("Error [1]: [2].", 2, number, text), "Error", NULL);
    }
    log_line(s, "=== %s: %s; return code %d ===", s->name, !rc && s->outcome ? s->outcome : text, rc);
    if (s->log) fclose(s->log);
    g_free(s->outcome); g_atomic_int_set(&busy, 0);
    return rc;
}

/* Logs a message (text, or else the formatted record), hands it to the handler and closes the
   record; TRUE when the handler cancels. */
static gboolean send(Session *s, unsigned type, MSIHANDLE record, const char *kind, const char *text) {
    if (s->log && (s->log_mode & MSG_BIT(type))) {
        g_rec_mutex_lock(&handle_lock);
        char *line = text ? g_strdup(text) : record_format(handle_get(record, H_RECORD));
        g_rec_mutex_unlock(&handle_lock);
        log_line(s, *line ? "%s: %s" : "%s%s", kind, line); g_free(line);
    }
    int answer = s->handler && (s->filter & MSG_BIT(type)) ? s->handler(s->context, type, record) : 0;
    MsiCloseHandle(record);
    return answer == IDCANCEL;
}

/* A standard action, sending ActionData for each added ('a') or removed ('r') feature or replaced
   product ('u'; the action is skipped when there is none). */
typedef struct { const char *name, *text; char items; } Action;
typedef struct { GPtrArray *added, *removed, *replaced; } Changes;

#define COSTING {"CostInitialize", "Computing space requirements", 0}, \
    {"FileCost", "Computing space requirements", 0}, {"CostFinalize", "Computing space requirements", 0}, \
    {"InstallValidate", "Validating install", 0}
#define INITIALIZE {"InstallInitialize", "", 0}, {"ProcessComponents", "Updating component registration", 0}
#define REMOVING {"UnpublishFeatures", "Unpublishing Product Features", 0}, {"RemoveFiles", "Removing files", 'r'}
#define PUBLISHING {"RegisterProduct", "Registering product", 0}, \
    {"PublishFeatures", "Publishing Product Features", 0}, {"PublishProduct", "Publishing product information", 0}
#define FINALIZE {"InstallFinalize", "", 0}, {NULL, NULL, 0}
static const Action install_actions[] = { COSTING, {"RemoveExistingProducts", "Removing applications", 'u'},
    INITIALIZE, {"InstallFiles", "Copying new files", 'a'}, PUBLISHING, FINALIZE };
static const Action maintain_actions[] = { COSTING, INITIALIZE, REMOVING, {"InstallFiles", "Copying new files", 'a'},
    {"PublishFeatures", "Publishing Product Features", 0}, FINALIZE };
static const Action remove_actions[] = { COSTING, INITIALIZE, REMOVING, FINALIZE };
static const Action repair_actions[] = { COSTING, INITIALIZE, {"InstallFiles", "Copying new files", 'a'},
    PUBLISHING, FINALIZE };

static GPtrArray *action_items(const Action *a, const Changes *c) {
    return a->items == 'a' ? c->added : a->items == 'r' ? c->removed : a->items == 'u' ? c->replaced : NULL;
}

/* 1000 ticks an action, or an item when it has several; 0 when the action is skipped. */
static int action_ticks(const Action *a, const Changes *c) {
    GPtrArray *items = action_items(a, c);
    guint n = items ? items->len : 0;
    return a->items == 'u' && !n ? 0 : 1000 * (int)MAX(n, 1);
}

/* The messages of a run: INITIALIZE, a progress reset, each action with its ActionData and
   progress, TERMINATE (also after a cancel, which stops the run at once). */
static int run_actions(Session *s, const Action *actions, const Changes *c) {
    char number[16];
    int total = 0;
    for (const Action *a = actions; a->name; a++) total += action_ticks(a, c);
    g_snprintf(number, sizeof number, "%d", total);
    char *text = g_strdup_printf("reset, %d ticks in total", total);
    gboolean cancel = send(s, MSG_INITIALIZE, 0, "Initialize", "") ||
        send(s, MSG_PROGRESS, record_new(NULL, 4, "0", number, "0", "0"), "Progress", text);
    g_free(text);
    for (const Action *a = actions; a->name && !cancel; a++) {
        int ticks = action_ticks(a, c);
        GPtrArray *items = action_items(a, c);
        if (!ticks) continue;
        GDateTime *now = g_date_time_new_now_local();
        char *tmpl = g_date_time_format(now, "Action %H:%M:%S: [1]. [2]"); g_date_time_unref(now);
        cancel = send(s, MSG_ACTIONSTART, record_new(tmpl, 3, a->name, a->text, ""), "ActionStart", NULL);
        g_free(tmpl);
        for (guint i = 0; items && i < items->len && !cancel; i++)
            cancel = send(s, MSG_ACTIONDATA, record_new(a->items == 'u' ? "Application: [1]" : "Feature: [1]",
                                                        1, (char *)items->pdata[i]), "ActionData", NULL);
        g_snprintf(number, sizeof number, "%d", ticks);
        text = g_strdup_printf("%d ticks (%s)", ticks, a->name);
        cancel = cancel || send(s, MSG_PROGRESS, record_new(NULL, 2, "2", number), "Progress", text);
        g_free(text);
        if (!cancel && s->delay_ms) g_usleep(s->delay_ms * 1000);
    }
    cancel = send(s, MSG_TERMINATE, 0, "Terminate", "") || cancel;
    return cancel ? ERROR_INSTALL_USEREXIT : ERROR_SUCCESS;
}

static int uninstall(Session *s, GHashTable *p) {
    Changes c = { NULL, list_parse(pget(p, "Features")), NULL };
    int rc = run_actions(s, remove_actions, &c);
    if (!rc && !(rc = product_delete(pget(p, "ProductCode"))))
        s->outcome = g_strdup_printf("product %s removed", pget(p, "ProductCode"));
    g_ptr_array_unref(c.removed);
    return rc;
}

/* A maintenance run of an installed product: REMOVE=ALL, or no feature left, removes it. */
static int maintain(Session *s, GHashTable *p, GPtrArray *all, GHashTable *props) {
    const char *remove = g_hash_table_lookup(props, "REMOVE");
    if (remove && !strcmp(remove, "ALL")) return uninstall(s, p);
    GPtrArray *current = list_parse(pget(p, "Features")), *result;
    Changes c = { NULL, NULL, NULL };
    int rc = plan_features(all, current, props, &result, &c.added, &c.removed);
    if (!rc && !result->len && all->len) {
        rc = uninstall(s, p);
    } else if (!rc && !(rc = run_actions(s, maintain_actions, &c))) {
        char *features = list_join(result);
        pset(p, "Features", features);
        if (!(rc = product_save(p)))
            s->outcome = g_strdup_printf("product %s has features '%s'", pget(p, "ProductCode"), features);
        g_free(features);
    }
    g_ptr_array_unref(current); g_ptr_array_unref(result);
    g_ptr_array_unref(c.added); g_ptr_array_unref(c.removed);
    return rc;
}

/* The record of a new install, replacing those of older versions. */
static int record_install(Session *s, Package *pkg, Changes *c, GPtrArray *result, GHashTable *props) {
    GHashTable *p = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, g_free);
    const char *location = g_hash_table_lookup(props, "INSTALLDIR");
    char *features = list_join(result), *all = list_join(pkg->features);
    char *package = g_canonicalize_filename(pkg->path, NULL);
    const char *values[] = { pkg->code, pkg->upgrade, pkg->name, pkg->version, features, all,
        location ? location : g_hash_table_lookup(props, "INSTALLLOCATION"), package };
    for (size_t i = 0; i < G_N_ELEMENTS(values); i++) pset(p, product_keys[i], values[i]);
    int rc = product_save(p);
    for (guint i = 0; i < c->replaced->len && !rc; i++) rc = product_delete(c->replaced->pdata[i]);
    if (!rc)
        s->outcome = g_strdup_printf("product %s %s installed with features '%s'%s", pkg->code, pkg->version,
                                     features, c->replaced->len ? ", replacing older versions" : "");
    g_free(features); g_free(all); g_free(package);
    g_hash_table_unref(p);
    return rc;
}

static int install(Session *s, const char *path, const char *cmd) {
    Package pkg = { path, NULL, NULL, NULL, NULL, NULL };
    Changes c = { NULL, NULL, NULL };
    GPtrArray *result = NULL;
    GHashTable *existing = NULL, *props = parse_cmdline(cmd);
    int rc = props ? package_read(&pkg) : ERROR_INVALID_COMMAND_LINE;
    if (!rc && (existing = product_load(pkg.code)))     /* maintenance, of the same version only */
        rc = strcmp(pget(existing, "Version"), pkg.version) ? ERROR_PRODUCT_VERSION
                                                            : maintain(s, existing, pkg.features, props);
    if (rc || existing) goto done;
    c.replaced = related_products(pkg.upgrade);         /* older ones are replaced, others refuse */
    for (guint i = 0; i < c.replaced->len && !rc; i++) {
        GHashTable *other = product_load(c.replaced->pdata[i]);
        if (other && version_cmp(pget(other, "Version"), pkg.version) >= 0) rc = ERROR_PRODUCT_VERSION;
        g_clear_pointer(&other, g_hash_table_unref);
    }
    if (rc || (rc = plan_features(pkg.features, NULL, props, &result, &c.added, &c.removed))) goto done;
    if (!result->len && pkg.features->len)
        s->outcome = g_strdup("nothing installed: no feature selected");
    else if (!(rc = run_actions(s, install_actions, &c)))
        rc = record_install(s, &pkg, &c, result, props);
done:
    package_free(&pkg);
    g_clear_pointer(&result, g_ptr_array_unref); g_clear_pointer(&c.replaced, g_ptr_array_unref);
    g_clear_pointer(&c.added, g_ptr_array_unref); g_clear_pointer(&c.removed, g_ptr_array_unref);
    g_clear_pointer(&existing, g_hash_table_unref); g_clear_pointer(&props, g_hash_table_unref);
    return rc;
}

int MsiInstallProduct(const char *packagePath, const char *commandLine) {
    Session s;
    int rc = session_begin(&s, "MsiInstallProduct", "package", packagePath, commandLine);
    return rc ? rc : session_end(&s, install(&s, packagePath, commandLine));
}

static int configure(Session *s, const char *product, int installState, const char *cmd) {
    GHashTable *p = product_load(product), *props = p ? parse_cmdline(cmd) : NULL;
    int rc = !is_guid(product) ? ERROR_INVALID_PARAMETER : !p ? ERROR_UNKNOWN_PRODUCT
        : !props ? ERROR_INVALID_COMMAND_LINE : ERROR_SUCCESS;
    const char *remove = props ? g_hash_table_lookup(props, "REMOVE") : NULL;
    /* The absent state removes the product, unless the command line's REMOVE lists features. */
    if (!rc && installState == INSTALLSTATE_ABSENT && (!remove || !strcmp(remove, "ALL"))) {
        rc = uninstall(s, p);
    } else if (!rc) {
        if (installState == INSTALLSTATE_LOCAL && !g_hash_table_lookup(props, "ADDLOCAL"))
            g_hash_table_replace(props, g_strdup("ADDLOCAL"), g_strdup("ALL"));
        GPtrArray *all = list_parse(pget(p, "AllFeatures"));
        rc = maintain(s, p, all, props);
        g_ptr_array_unref(all);
    }
    g_clear_pointer(&p, g_hash_table_unref); g_clear_pointer(&props, g_hash_table_unref);
    return rc;
}

int MsiConfigureProductEx(const char *product, int installLevel, int installState, const char *commandLine) {
    Session s;
    (void)installLevel;             /* features are chosen by ADDLOCAL and REMOVE only */
    int rc = session_begin(&s, "MsiConfigureProductEx", "product", product, commandLine);
    return rc ? rc : session_end(&s, configure(&s, product, installState, commandLine));
}

static int repair(Session *s, const char *product, unsigned mode) {
    GHashTable *p = product_load(product);
    int rc = !is_guid(product) ? ERROR_INVALID_PARAMETER : !p ? ERROR_UNKNOWN_PRODUCT : ERROR_SUCCESS;
    Changes c = { p ? list_parse(pget(p, "Features")) : NULL, NULL, NULL };
    if (!rc && !(rc = run_actions(s, repair_actions, &c))) {
        char *text = g_strdup_printf("%u", mode);
        pset(p, "LastReinstallMode", text);
        if (!(rc = product_save(p)))
            s->outcome = g_strdup_printf("product %s repaired, mode %s", pget(p, "ProductCode"), text);
        g_free(text);
    }
    g_clear_pointer(&c.added, g_ptr_array_unref); g_clear_pointer(&p, g_hash_table_unref);
    return rc;
}

int MsiReinstallProduct(const char *product, unsigned reinstallMode) {
    Session s;
    char mode[32];
    g_snprintf(mode, sizeof mode, "reinstall mode %u", reinstallMode);
    int rc = session_begin(&s, "MsiReinstallProduct", "product", product, mode);
    return rc ? rc : session_end(&s, repair(&s, product, reinstallMode));
}

/* ---- Queries -------------------------------------------------------------------------------- */

int MsiQueryProductState(const char *product) {
    GHashTable *p = product_load(product);
    int state = !is_guid(product) ? -2 : p ? 5 : -1;
    g_clear_pointer(&p, g_hash_table_unref);
    return state;
}

int MsiQueryFeatureState(const char *product, const char *feature) {
    GHashTable *p = feature ? product_load(product) : NULL;
    if (!p) return !feature || !is_guid(product) ? -2 : -1;
    GPtrArray *installed = list_parse(pget(p, "Features")), *all = list_parse(pget(p, "AllFeatures"));
    int state = list_has(installed, feature) ? 3 : list_has(all, feature) ? 2 : -1;
    g_ptr_array_unref(installed); g_ptr_array_unref(all); g_hash_table_unref(p);
    return state;
}

int MsiGetProductInfo(const char *product, const char *property, char *buf, int *len) {
    static const char *const names[][2] = { { "VersionString", "Version" }, { "ProductName", "ProductName" },
        { "InstallLocation", "InstallLocation" }, { "LocalPackage", "LocalPackage" } };
    if (!is_guid(product) || !property) return ERROR_INVALID_PARAMETER;
    GHashTable *p = product_load(product);
    int rc = p ? ERROR_UNKNOWN_PROPERTY : ERROR_UNKNOWN_PRODUCT;
    for (size_t i = 0; p && i < G_N_ELEMENTS(names); i++)
        if (!strcmp(property, names[i][0])) rc = copy_out(pget(p, names[i][1]), buf, len);
    g_clear_pointer(&p, g_hash_table_unref);
    return rc;
}

int MsiEnumRelatedProducts(const char *upgradeCode, int reserved, int index, char *productBuf) {
    char *upgrade = norm_code(upgradeCode);
    GPtrArray *codes = upgrade && !reserved && index >= 0 && productBuf ? related_products(upgrade) : NULL;
    int rc = !codes ? ERROR_INVALID_PARAMETER : (guint)index < codes->len ? ERROR_SUCCESS : ERROR_NO_MORE_ITEMS;
    if (!rc) g_strlcpy(productBuf, codes->pdata[index], 39);
    g_clear_pointer(&codes, g_ptr_array_unref); g_free(upgrade);
    return rc;
}

/* ---- User interface and logging ------------------------------------------------------------- */

int MsiEnableLog(unsigned logMode, const char *logFile, unsigned logAttributes) {
    G_LOCK(config);
    g_free(log_path);
    log_path = logMode && logFile && *logFile ? g_strdup(logFile) : NULL;
    log_mode = logMode, log_attributes = logAttributes;
    G_UNLOCK(config);
    return ERROR_SUCCESS;
}

int MsiSetInternalUI(int uiLevel, void **window) {
    G_LOCK(config);
    int previous = ui_level;
    if (uiLevel != 0) ui_level = uiLevel;
    if (window) {
        void *owner = *window;
        *window = ui_window, ui_window = owner;
    }
    G_UNLOCK(config);
    return previous;
}

int MsiSetExternalUIRecord(INSTALLUI_HANDLER_RECORD handler, unsigned filter, void *context,
                           INSTALLUI_HANDLER_RECORD *previous) {
    G_LOCK(config);
    if (previous) *previous = ui_handler;
    ui_handler = handler, ui_filter = filter, ui_context = context;
    G_UNLOCK(config);
    return ERROR_SUCCESS;
}

/* ---- kernel32 and user32 -------------------------------------------------------------------- */

int MoveFileEx(const char *existing, const char *newName, unsigned flags) {
    if (!existing) return 0;
    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT) {      /* recorded, as Windows does in the registry */
        char *file = state_file("PendingFileRenameOperations", "");
        FILE *f = g_fopen(file, "a");
        gboolean ok = f && fprintf(f, "%s\t%s\n", existing, newName ? newName : "") > 0;
        ok = f && !fclose(f) && ok;
        g_free(file);
        if (ok && newName && *newName)
            fprintf(stderr, "MoveFileEx: '%s' is scheduled for a move to '%s' at the next restart.\n", existing, newName);
        else if (ok)
            fprintf(stderr, "MoveFileEx: '%s' is scheduled for deletion at the next restart.\n", existing);
        return ok;
    }
    if (!newName || !*newName || (!(flags & MOVEFILE_REPLACE_EXISTING) && g_file_test(newName, G_FILE_TEST_EXISTS)))
        return 0;
    return rename(existing, newName) == 0;
}

void *GetDesktopWindow(void) { return NULL; }
