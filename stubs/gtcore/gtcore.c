/*
 * gtcore.c - a plain stand-in for the product's native core "gtcore"; NOT the real engine.
 *
 * The real gtcore is a packet engine (DPI bypass on a TUN adapter) that can't be had here. This
 * stand-in exports the same C entry points (RalmeRo.Service/src/Native/GtCoreNative.cs) so the
 * service's own code runs for real on Linux. It does no packet work and no desync: tun mode is
 * unsupported (-5); socks mode runs a plain SOCKS5 proxy (no auth, CONNECT) that applies the
 * config's block/allow/desync lists and host overrides, relays bytes as they are and records each
 * connection as a flow. Probes use the system resolver and a TCP connect; plugin lists come from a domain list
 * shipped beside the library (gtcore-scam.txt). Built as gtcore.dll (an ELF shared library) by the
 * Makefile beside this file. JSON through libcjson, threads through pthreads.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <cjson/cJSON.h>
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <fnmatch.h>
#include <libgen.h>
#include <netdb.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <regex.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

enum { GT_OK = 0, GT_ERR_INVALID_CONFIG = -1, GT_ERR_ALREADY_RUNNING = -2, GT_ERR_NOT_RUNNING = -3,
       GT_ERR_IO = -4, GT_ERR_UNSUPPORTED = -5, GT_ERR_INTERNAL = -99 };
enum { LOG_ERROR = 0, LOG_WARN = 1, LOG_INFO = 2, LOG_DEBUG = 3, LOG_TRACE = 4 };
enum { ACT_DIRECT, ACT_DESYNC, ACT_BLOCK };
static const char *const ACTIONS[] = { "direct", "desync", "block" };

#define CONNECT_TIMEOUT_MS 10000
#define DEFAULT_CAPACITY 2000
#define SCAM_LIST "gtcore-scam.txt"

/* Same layout as GtCoreNative.GtFlowKey and GtCoreNative.GtHostCallbacks. */
typedef struct {
    uint8_t proto, ip_version;
    uint8_t src_ip[16];
    uint16_t src_port;
    uint8_t dst_ip[16];
    uint16_t dst_port;
} gt_flow_key;

typedef struct {
    void *ctx;
    void (*packet_out)(void *ctx, uint8_t *packet, size_t len, uint8_t ip_version);
    uint8_t (*protect_socket)(void *ctx, int fd);
    size_t (*resolve_app)(void *ctx, gt_flow_key *key, uint8_t *buf, size_t cap);
    void (*on_event)(void *ctx, const char *json);
    void (*on_log)(void *ctx, int level, const char *msg);
} gt_host_callbacks;

typedef struct { char **v; int n; } list_t;

typedef struct { char *id; int notify; list_t doms; } plugin_t;

typedef struct {
    int level;
    char *listen;
    list_t block, allow, desync;
    cJSON *hosts; /* user_rules.hosts: {name: [ip, ...]}, the client's local overrides */
    int desync_all, desync_tls;
    plugin_t *plugins;
    int nplugins;
    int flowlog, capacity;
    char *debug_path;
    long debug_max;
} config_t;

typedef struct {
    uint64_t id;
    long t_start, t_end, ttfb_ms;
    int dst_port, action;
    char host[256], dst_ip[INET6_ADDRSTRLEN], app[128], plugin[65];
    char error[160], error_kind[16], close[16], resolved_by[20];
    long long up, down;
} flow_t;

typedef struct conn {
    int cfd, rfd;
    struct sockaddr_storage peer;
    struct conn *next;
} conn_t;

/* ---- global state: g_mu guards everything below except the log file (g_logmu) ---- */
static pthread_mutex_t g_ctl = PTHREAD_MUTEX_INITIALIZER; /* serializes start/stop/reload */
static pthread_mutex_t g_mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_cv = PTHREAD_COND_INITIALIZER;
static pthread_mutex_t g_logmu = PTHREAD_MUTEX_INITIALIZER;
static gt_host_callbacks g_cb;
static config_t g_cfg;
static int g_running, g_stopping, g_lfd = -1, g_nconn;
static pthread_t g_accept;
static conn_t *g_conns;
static struct timespec g_started;
static struct {
    long long bytes_up, bytes_down, flows_active, flows_total, blocked, desynced, dns_queries;
    uint64_t seq, ok, failed;
} g_st;
static flow_t *g_ring;
static int g_ring_cap, g_ring_len, g_ring_head; /* head = slot of the oldest entry */
static FILE *g_dbg;
static long g_dbg_max;
static char *g_dbg_path;

/* ---- small helpers ---- */

static const char *jstr(const cJSON *o, const char *key)
{
    return cJSON_GetStringValue(cJSON_GetObjectItemCaseSensitive(o, key));
}

static char *finish(cJSON *o)
{
    char *s = cJSON_PrintUnformatted(o);
    cJSON_Delete(o);
    return s;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    size_t n = strlen(s);
    while (n > 0 && isspace((unsigned char)s[n - 1])) s[--n] = 0;
    return s;
}

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000L;
}

static void list_add(list_t *l, const char *s)
{
    l->v = realloc(l->v, sizeof(char *) * (l->n + 1));
    l->v[l->n++] = strdup(s);
}

static void list_free(list_t *l)
{
    for (int i = 0; i < l->n; i++) free(l->v[i]);
    free(l->v);
    *l = (list_t){ 0 };
}

static char *read_file(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t cap = 4096, n = 0, r;
    char *buf = malloc(cap + 1);
    while ((r = fread(buf + n, 1, cap - n, f)) > 0) {
        n += r;
        if (n == cap) buf = realloc(buf, (cap *= 2) + 1);
    }
    fclose(f);
    buf[n] = 0;
    if (len) *len = n;
    return buf;
}

static int write_file(const char *path, const char *data, size_t len)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *f = fopen(tmp, "wb");
    if (!f) return -1;
    int ok = fwrite(data, 1, len, f) == len;
    ok = fclose(f) == 0 && ok;
    if (!ok || rename(tmp, path) != 0) {
        unlink(tmp);
        return -1;
    }
    return 0;
}

/* Directory this library was loaded from, for the files shipped beside it. */
static void lib_dir(char *out, size_t cap)
{
    Dl_info info;
    if (dladdr((void *)lib_dir, &info) && info.dli_fname) {
        char *copy = strdup(info.dli_fname);
        snprintf(out, cap, "%s", dirname(copy));
        free(copy);
    } else {
        snprintf(out, cap, ".");
    }
}

/* Plugin ids name files, so only [A-Za-z0-9._-], at most 64 chars, no leading dot. */
static int safe_id(const char *id)
{
    size_t n = id ? strlen(id) : 0;
    if (n == 0 || n > 64 || id[0] == '.') return 0;
    for (size_t i = 0; i < n; i++)
        if (!isalnum((unsigned char)id[i]) && !strchr("-._", id[i])) return 0;
    return 1;
}

/* ---- logging: OnLog plus the debug_log file ---- */

static void dbg_write(int level, const char *tag, const char *msg)
{
    static const char *const names[] = { "ERROR", "WARN", "INFO", "DEBUG", "TRACE" };
    pthread_mutex_lock(&g_logmu);
    if (g_dbg) {
        char ts[32];
        struct timespec t;
        struct tm tm;
        clock_gettime(CLOCK_REALTIME, &t);
        gmtime_r(&t.tv_sec, &tm);
        strftime(ts, sizeof ts, "%Y-%m-%dT%H:%M:%S", &tm);
        fprintf(g_dbg, "%s.%03ldZ %-5s [%s] %s\n", ts, t.tv_nsec / 1000000L,
                names[level < LOG_ERROR ? LOG_ERROR : level > LOG_TRACE ? LOG_TRACE : level], tag, msg);
        fflush(g_dbg);
        if (g_dbg_max > 0 && ftell(g_dbg) >= g_dbg_max) {
            char old[4096];
            snprintf(old, sizeof old, "%s.1", g_dbg_path);
            fclose(g_dbg);
            rename(g_dbg_path, old);
            g_dbg = fopen(g_dbg_path, "a");
        }
    }
    pthread_mutex_unlock(&g_logmu);
}

static void core_log(int level, const char *fmt, ...)
{
    char msg[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    pthread_mutex_lock(&g_mu);
    int max = g_cfg.level;
    gt_host_callbacks cb = g_cb;
    pthread_mutex_unlock(&g_mu);
    if (level <= max || level <= LOG_DEBUG) dbg_write(level, "core", msg); /* the debug file keeps debug lines */
    if (level <= max && cb.on_log) cb.on_log(cb.ctx, level, msg);
}

/* Opens, keeps or closes the debug log file to match the config. */
static void dbg_apply(const config_t *c)
{
    pthread_mutex_lock(&g_logmu);
    int same = g_dbg && c->debug_path && strcmp(c->debug_path, g_dbg_path) == 0;
    if (!same) {
        if (g_dbg) fclose(g_dbg);
        free(g_dbg_path);
        g_dbg = c->debug_path ? fopen(c->debug_path, "a") : NULL;
        g_dbg_path = g_dbg ? strdup(c->debug_path) : NULL;
    }
    g_dbg_max = c->debug_max;
    int failed = c->debug_path && !g_dbg;
    pthread_mutex_unlock(&g_logmu);
    if (failed) core_log(LOG_WARN, "debug_log: cannot open %s: %s", c->debug_path, strerror(errno));
}

/* Host-log sink: the service's own log lines go into the debug_log file. */
EXPORT void gt_host_log(int level, const char *msg)
{
    if (msg) dbg_write(level, "host", msg);
}

static void emit(cJSON *ev)
{
    char *json = cJSON_PrintUnformatted(ev);
    cJSON_Delete(ev);
    pthread_mutex_lock(&g_mu);
    gt_host_callbacks cb = g_cb;
    pthread_mutex_unlock(&g_mu);
    if (cb.on_event && json) cb.on_event(cb.ctx, json);
    free(json);
}

static void emit_state(const char *state)
{
    cJSON *ev = cJSON_CreateObject();
    cJSON_AddStringToObject(ev, "type", "state");
    cJSON_AddStringToObject(ev, "state", state);
    emit(ev);
}

/* ---- domain entries: the same rules as the client's DomainEntries.LocalCheck ---- */

/* Writes the rule for an entry into out and returns NULL, or returns why it is no rule. */
static const char *domain_rule(const char *entry, char *out, size_t cap)
{
    char buf[1024];
    snprintf(buf, sizeof buf, "%s", entry ? entry : "");
    char *t = trim(buf);
    size_t n = strlen(t);
    if (n == 0) return "empty entry";
    if (n > 255) return "longer than 255 characters";
    if (t[0] == '/') {
        if (n > 2 && t[n - 1] == '/') {
            snprintf(out, cap, "%s", t);
            return NULL;
        }
        return "a /regex/ entry needs a body and a closing slash";
    }
    for (char *p = t; *p; p++) *p = tolower((unsigned char)*p);
    if (strncmp(t, "*.", 2) == 0) t += 2;
    while (*t == '.') t++;
    n = strlen(t);
    while (n > 0 && t[n - 1] == '.') t[--n] = 0;
    int labels = 1, len = 0;
    for (char *p = t; ; p++) {
        if (*p == '.' || *p == 0) {
            if (len == 0) return "empty label";
            if (*p == 0) break;
            labels++;
            len = 0;
        } else if (isalnum((unsigned char)*p) || strchr("*-?_", *p)) {
            len++;
        } else {
            return "invalid character";
        }
    }
    if (labels < 2) return "needs at least two labels";
    snprintf(out, cap, "%s", t);
    return NULL;
}

/* A /regex/ rule matches the host; any other rule (a name or *? pattern) matches the host or a
 * parent domain of it, so "example.com" covers "www.example.com". */
static int rule_matches(const char *rule, const char *host)
{
    size_t n = strlen(rule);
    if (rule[0] == '/') {
        char *body = strndup(rule + 1, n - 2);
        regex_t re;
        int m = 0;
        if (regcomp(&re, body, REG_EXTENDED | REG_ICASE | REG_NOSUB) == 0) {
            m = regexec(&re, host, 0, NULL, 0) == 0;
            regfree(&re);
        }
        free(body);
        return m;
    }
    for (const char *s = host; s; s = strchr(s, '.') ? strchr(s, '.') + 1 : NULL)
        if (fnmatch(rule, s, FNM_CASEFOLD) == 0) return 1;
    return 0;
}

static int list_matches(const list_t *l, const char *host)
{
    for (int i = 0; i < l->n; i++)
        if (rule_matches(l->v[i], host)) return 1;
    return 0;
}

static int cmp_str(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* Plugin lists are sorted plain names: the host or a parent domain is looked up. */
static int sorted_matches(const list_t *l, const char *host)
{
    for (const char *s = host; s; s = strchr(s, '.') ? strchr(s, '.') + 1 : NULL)
        if (l->n && bsearch(&s, l->v, l->n, sizeof(char *), cmp_str)) return 1;
    return 0;
}

/* ---- config ---- */

static list_t rules_of(const cJSON *arr)
{
    list_t l = { 0 };
    const cJSON *it;
    char rule[300];
    cJSON_ArrayForEach(it, arr)
        if (cJSON_IsString(it) && !domain_rule(it->valuestring, rule, sizeof rule)) list_add(&l, rule);
    return l;
}

/* Reads rules_dir/<id>.fst: one plain domain a line, sorted. */
static list_t load_fst(const char *rules_dir, const char *id)
{
    list_t l = { 0 };
    char path[4096];
    snprintf(path, sizeof path, "%s/%s.fst", rules_dir, id);
    char *text = read_file(path, NULL), *save = NULL;
    if (!text) return l;
    for (char *line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save))
        if (*trim(line)) list_add(&l, trim(line));
    free(text);
    qsort(l.v, l.n, sizeof(char *), cmp_str);
    return l;
}

static void config_free(config_t *c)
{
    free(c->listen);
    list_free(&c->block);
    list_free(&c->allow);
    list_free(&c->desync);
    cJSON_Delete(c->hosts);
    for (int i = 0; i < c->nplugins; i++) {
        free(c->plugins[i].id);
        list_free(&c->plugins[i].doms);
    }
    free(c->plugins);
    free(c->debug_path);
    memset(c, 0, sizeof *c);
}

/* Parses the engine config the service builds (EngineConfigFactory). Returns GT_OK,
 * GT_ERR_INVALID_CONFIG or GT_ERR_UNSUPPORTED (tun mode). */
static int config_parse(const char *json, config_t *c)
{
    memset(c, 0, sizeof *c);
    cJSON *root = json ? cJSON_Parse(json) : NULL;
    if (!cJSON_IsObject(root)) {
        cJSON_Delete(root);
        return GT_ERR_INVALID_CONFIG;
    }
    const char *mode = jstr(root, "mode");
    const char *listen = jstr(cJSON_GetObjectItemCaseSensitive(root, "socks"), "listen");
    int rc = !mode ? GT_ERR_INVALID_CONFIG
           : strcmp(mode, "tun") == 0 ? GT_ERR_UNSUPPORTED
           : strcmp(mode, "socks") != 0 || !listen ? GT_ERR_INVALID_CONFIG : GT_OK;
    if (rc != GT_OK) {
        cJSON_Delete(root);
        return rc;
    }
    c->listen = strdup(listen);

    static const char *const levels[] = { "error", "warn", "info", "debug", "trace" };
    const char *level = jstr(root, "log_level");
    c->level = LOG_INFO;
    for (int i = 0; level && i <= LOG_TRACE; i++)
        if (strncmp(level, levels[i], 4) == 0) c->level = i;

    const cJSON *user = cJSON_GetObjectItemCaseSensitive(root, "user_rules");
    c->block = rules_of(cJSON_GetObjectItemCaseSensitive(user, "block"));
    c->allow = rules_of(cJSON_GetObjectItemCaseSensitive(user, "allow"));
    c->hosts = cJSON_Duplicate(cJSON_GetObjectItemCaseSensitive(user, "hosts"), 1);
    c->desync = rules_of(cJSON_GetObjectItemCaseSensitive(
        cJSON_GetObjectItemCaseSensitive(root, "routing"), "desync_domains"));
    /* strategy.apply_to: "all-tls" (the service's default) takes every flow that opens with a TLS
     * record, any other "all..." every flow; otherwise only routing.desync_domains count. */
    const char *apply = jstr(cJSON_GetObjectItemCaseSensitive(root, "strategy"), "apply_to");
    c->desync_tls = apply && strcmp(apply, "all-tls") == 0;
    c->desync_all = apply && !c->desync_tls && strncmp(apply, "all", 3) == 0;

    const char *rules_dir = jstr(root, "rules_dir");
    const cJSON *p;
    cJSON_ArrayForEach(p, cJSON_GetObjectItemCaseSensitive(root, "plugins")) {
        const char *id = jstr(p, "id"), *action = jstr(p, "action");
        if (!safe_id(id) || !action || strcmp(action, "block") != 0 || !rules_dir) continue;
        c->plugins = realloc(c->plugins, sizeof(plugin_t) * (c->nplugins + 1));
        plugin_t *pl = &c->plugins[c->nplugins++];
        pl->id = strdup(id);
        pl->notify = cJSON_IsTrue(cJSON_GetObjectItemCaseSensitive(p, "notify"));
        pl->doms = load_fst(rules_dir, id);
    }

    const cJSON *flowlog = cJSON_GetObjectItemCaseSensitive(root, "flowlog");
    const cJSON *cap = cJSON_GetObjectItemCaseSensitive(flowlog, "capacity");
    c->flowlog = cJSON_IsTrue(flowlog) || cJSON_IsTrue(cJSON_GetObjectItemCaseSensitive(flowlog, "enabled"));
    c->capacity = cJSON_IsNumber(cap) && cap->valuedouble >= 1 && cap->valuedouble <= 1000000
        ? (int)cap->valuedouble : DEFAULT_CAPACITY;

    const cJSON *dbg = cJSON_GetObjectItemCaseSensitive(root, "debug_log");
    const cJSON *max = cJSON_GetObjectItemCaseSensitive(dbg, "max_bytes");
    if (jstr(dbg, "path")) c->debug_path = strdup(jstr(dbg, "path"));
    c->debug_max = cJSON_IsNumber(max) ? (long)max->valuedouble : 8L * 1024 * 1024;
    cJSON_Delete(root);
    return GT_OK;
}

/* Resizes the flow ring to the config (under g_mu), keeping the newest entries. */
static void ring_apply(const config_t *c)
{
    int cap = c->flowlog ? c->capacity : 0;
    if (cap == g_ring_cap) return;
    flow_t *ring = cap ? calloc(cap, sizeof(flow_t)) : NULL;
    int keep = g_ring_len < cap ? g_ring_len : cap;
    for (int i = 0; i < keep; i++)
        ring[i] = g_ring[(g_ring_head + g_ring_len - keep + i) % g_ring_cap];
    free(g_ring);
    g_ring = ring;
    g_ring_cap = cap;
    g_ring_len = keep;
    g_ring_head = 0;
}

/* ---- sockets ---- */

static void addr_text(const struct sockaddr *sa, char *out, size_t cap)
{
    const void *a = sa->sa_family == AF_INET6 ? (const void *)&((const struct sockaddr_in6 *)sa)->sin6_addr
                                              : (const void *)&((const struct sockaddr_in *)sa)->sin_addr;
    if (!inet_ntop(sa->sa_family, a, out, cap)) snprintf(out, cap, "?");
}

/* Connects to one address within timeout_ms; gives up early when *cancel becomes set. */
static int connect_one(const struct addrinfo *ai, int timeout_ms, const int *cancel, int *err)
{
    int fd = socket(ai->ai_family, SOCK_STREAM | SOCK_CLOEXEC | SOCK_NONBLOCK, 0), r = 0;
    if (fd < 0 || (connect(fd, ai->ai_addr, ai->ai_addrlen) != 0 && errno != EINPROGRESS)) {
        *err = errno;
        goto fail;
    }
    for (long deadline = now_ms() + timeout_ms; r <= 0;) { /* in slices, so a stop can cancel it */
        struct pollfd p = { fd, POLLOUT, 0 };
        long left = deadline - now_ms();
        *err = left <= 0 || (cancel && *cancel) ? ETIMEDOUT : 0;
        if (*err || ((r = poll(&p, 1, left < 200 ? (int)left : 200)) < 0 && errno != EINTR && (*err = errno)))
            goto fail;
    }
    socklen_t len = sizeof *err;
    getsockopt(fd, SOL_SOCKET, SO_ERROR, err, &len);
    if (*err) goto fail;
    fcntl(fd, F_SETFL, 0);
    return fd;
fail:
    if (fd >= 0) close(fd);
    return -1;
}

/* Tries each address in turn; the fd, or -1 with the last errno in *err. ip gets the address. */
static int connect_any(const struct addrinfo *list, int timeout_ms, const int *cancel, int *err,
                       char *ip, size_t ipcap)
{
    *err = EHOSTUNREACH;
    for (const struct addrinfo *ai = list; ai; ai = ai->ai_next) {
        addr_text(ai->ai_addr, ip, ipcap);
        int fd = connect_one(ai, timeout_ms, cancel, err);
        if (fd >= 0 || (cancel && *cancel)) return fd;
    }
    return -1;
}

static int resolve(const char *host, int port, int numeric, struct addrinfo **out)
{
    struct addrinfo hints = { 0 };
    char service[8];
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    hints.ai_flags = numeric ? AI_NUMERICHOST : 0;
    snprintf(service, sizeof service, "%d", port);
    return getaddrinfo(host, service, &hints, out);
}

/* Receives or sends exactly n bytes; 0 on success. */
static int io_all(int fd, void *buf, size_t n, int sending)
{
    for (size_t done = 0; done < n;) {
        ssize_t r = sending ? send(fd, (char *)buf + done, n - done, MSG_NOSIGNAL)
                            : recv(fd, (char *)buf + done, n - done, 0);
        if (r <= 0 && !(r < 0 && errno == EINTR)) return -1;
        done += r > 0 ? r : 0;
    }
    return 0;
}
#define read_full(fd, buf, n) io_all(fd, buf, n, 0)
#define send_all(fd, buf, n) io_all(fd, (void *)(buf), n, 1)

/* SOCKS5 reply with the given code; the bound address is left as 0.0.0.0:0. */
static void socks_reply(int cfd, uint8_t code)
{
    uint8_t r[10] = { 5, code, 0, 1 };
    send_all(cfd, r, sizeof r);
}

/* ---- flows ---- */

/* Picks the action for a host under g_mu: allow beats every block list. */
static int decide(const char *host, const char **plugin, int *notify)
{
    *plugin = NULL;
    *notify = 1;
    if (!list_matches(&g_cfg.allow, host)) {
        if (list_matches(&g_cfg.block, host)) return ACT_BLOCK;
        for (int i = 0; i < g_cfg.nplugins; i++)
            if (sorted_matches(&g_cfg.plugins[i].doms, host)) {
                *plugin = g_cfg.plugins[i].id;
                *notify = g_cfg.plugins[i].notify;
                return ACT_BLOCK;
            }
    }
    return g_cfg.desync_all || list_matches(&g_cfg.desync, host) ? ACT_DESYNC : ACT_DIRECT;
}

/* Closes a flow: counters always, the ring only while flowlog is on. */
static void record(flow_t *f)
{
    f->t_end = time(NULL);
    pthread_mutex_lock(&g_mu);
    f->id = ++g_st.seq;
    g_st.flows_active--;
    if (f->action == ACT_BLOCK) g_st.blocked++;
    else if (f->error_kind[0]) g_st.failed++;
    else g_st.ok++;
    if (g_ring_cap) {
        if (g_ring_len < g_ring_cap) g_ring[(g_ring_head + g_ring_len++) % g_ring_cap] = *f;
        else {
            g_ring[g_ring_head] = *f;
            g_ring_head = (g_ring_head + 1) % g_ring_cap;
        }
    }
    pthread_mutex_unlock(&g_mu);
    if (f->error_kind[0])
        core_log(LOG_INFO, "flow %llu %s:%d failed: %s", (unsigned long long)f->id,
                 f->host[0] ? f->host : f->dst_ip, f->dst_port, f->error);
    else
        core_log(LOG_DEBUG, "flow %llu %s:%d %s up=%lld down=%lld", (unsigned long long)f->id,
                 f->host[0] ? f->host : f->dst_ip, f->dst_port, ACTIONS[f->action], f->up, f->down);
}

static void fail(flow_t *f, const char *kind, const char *what, const char *why)
{
    snprintf(f->error_kind, sizeof f->error_kind, "%s", kind);
    snprintf(f->error, sizeof f->error, "%s: %s", what, why);
    snprintf(f->close, sizeof f->close, "error");
}

/* Asks the host which app owns the client's end of the connection. */
static void resolve_app(conn_t *c, flow_t *f)
{
    pthread_mutex_lock(&g_mu);
    gt_host_callbacks cb = g_cb;
    pthread_mutex_unlock(&g_mu);
    struct sockaddr_storage dst;
    socklen_t len = sizeof dst;
    if (!cb.resolve_app || getpeername(c->rfd, (struct sockaddr *)&dst, &len) != 0) return;
    if (c->peer.ss_family != dst.ss_family) return;
    int v6 = dst.ss_family == AF_INET6;
    const struct sockaddr_in *s4 = (const void *)&c->peer, *d4 = (const void *)&dst;
    const struct sockaddr_in6 *s6 = (const void *)&c->peer, *d6 = (const void *)&dst;
    gt_flow_key key = { .proto = IPPROTO_TCP, .ip_version = v6 ? 6 : 4,   /* ports in host order */
                        .src_port = ntohs(v6 ? s6->sin6_port : s4->sin_port),
                        .dst_port = ntohs(v6 ? d6->sin6_port : d4->sin_port) };
    memcpy(key.src_ip, v6 ? (const void *)&s6->sin6_addr : (const void *)&s4->sin_addr, v6 ? 16 : 4);
    memcpy(key.dst_ip, v6 ? (const void *)&d6->sin6_addr : (const void *)&d4->sin_addr, v6 ? 16 : 4);
    uint8_t buf[sizeof f->app];
    size_t n = cb.resolve_app(cb.ctx, &key, buf, sizeof buf - 1);
    if (n > 0 && n < sizeof buf) {
        memcpy(f->app, buf, n);
        f->app[n] = 0;
    }
}

/* Copies bytes both ways until both sides are done; counts them into the flow and the totals. */
static void relay(conn_t *c, flow_t *f, long connected_ms)
{
    char buf[16384];
    int open[2] = { 1, 1 }, fds[2] = { c->cfd, c->rfd }, err = 0, first = 1;
    while ((open[0] || open[1]) && !err) {
        struct pollfd p[2] = { { open[0] ? fds[0] : -1, POLLIN, 0 }, { open[1] ? fds[1] : -1, POLLIN, 0 } };
        if (poll(p, 2, -1) < 0) {
            if (errno == EINTR) continue;
            break;
        }
        for (int i = 0; i < 2 && !err; i++) {
            if (!p[i].revents) continue;
            ssize_t n = recv(fds[i], buf, sizeof buf, 0);
            if (n <= 0) {
                if (n < 0 && errno == EINTR) continue;
                err = n < 0 ? errno : 0;
                shutdown(fds[1 - i], SHUT_WR);
                open[i] = 0;
                continue;
            }
            if (i == 0 && first) {
                first = 0;
                /* apply_to "all-tls": a flow whose first bytes are a TLS handshake record */
                pthread_mutex_lock(&g_mu);
                if (f->action == ACT_DIRECT && g_cfg.desync_tls && n >= 3 && buf[0] == 0x16 && buf[1] == 3) {
                    f->action = ACT_DESYNC;
                    g_st.desynced++;
                }
                pthread_mutex_unlock(&g_mu);
            }
            if (i == 1 && f->ttfb_ms < 0) f->ttfb_ms = now_ms() - connected_ms;
            if (send_all(fds[1 - i], buf, n) != 0) err = errno ? errno : EPIPE;
            pthread_mutex_lock(&g_mu);
            *(i ? &g_st.bytes_down : &g_st.bytes_up) += n;
            pthread_mutex_unlock(&g_mu);
            *(i ? &f->down : &f->up) += n;
        }
    }
    if (g_stopping) snprintf(f->close, sizeof f->close, "shutdown");
    else if (err) fail(f, "relay", "relay", strerror(err));
    else snprintf(f->close, sizeof f->close, "eof");
}

/* One SOCKS5 connection: greeting, CONNECT, rules, connect, relay, record. */
static void serve(conn_t *c)
{
    uint8_t h[262], req[4];
    int cfd = c->cfd;
    if (read_full(cfd, h, 2) || h[0] != 5 || read_full(cfd, h + 2, h[1]) || !memchr(h + 2, 0, h[1])) {
        send_all(cfd, "\x05\xff", 2);
        return;
    }
    send_all(cfd, "\x05\x00", 2);
    if (read_full(cfd, req, 4) || req[0] != 5) return;

    flow_t f = { .t_start = time(NULL), .ttfb_ms = -1 };
    int numeric = 1;
    if (req[3] == 1 || req[3] == 4) {
        uint8_t a[16];
        if (read_full(cfd, a, req[3] == 1 ? 4 : 16)) return;
        inet_ntop(req[3] == 1 ? AF_INET : AF_INET6, a, f.dst_ip, sizeof f.dst_ip);
    } else if (req[3] == 3) {
        uint8_t n;
        if (read_full(cfd, &n, 1) || read_full(cfd, f.host, n)) return;
        f.host[n] = 0;
        for (char *p = f.host; *p; p++) *p = tolower((unsigned char)*p);
        numeric = 0;
    } else {
        socks_reply(cfd, 8); /* address type not supported */
        return;
    }
    uint8_t pb[2];
    if (read_full(cfd, pb, 2)) return;
    f.dst_port = pb[0] << 8 | pb[1];
    if (req[1] != 1) {
        socks_reply(cfd, 7); /* command not supported */
        return;
    }
    snprintf(f.resolved_by, sizeof f.resolved_by, "%s", numeric ? "none" : "connect_hostname");

    const char *name = numeric ? f.dst_ip : f.host, *plugin;
    int notify;
    char over[INET6_ADDRSTRLEN] = "";
    pthread_mutex_lock(&g_mu);
    /* A host override answers for its exact name with its first address. */
    const cJSON *ips = numeric ? NULL : cJSON_GetObjectItemCaseSensitive(g_cfg.hosts, name);
    if (cJSON_IsString(cJSON_GetArrayItem(ips, 0)))
        snprintf(over, sizeof over, "%s", cJSON_GetArrayItem(ips, 0)->valuestring);
    g_st.flows_active++;
    g_st.flows_total++;
    f.action = decide(name, &plugin, &notify);
    if (plugin) snprintf(f.plugin, sizeof f.plugin, "%s", plugin);
    if (f.action == ACT_DESYNC) g_st.desynced++;
    if (!numeric) g_st.dns_queries++;
    pthread_mutex_unlock(&g_mu);

    if (f.action == ACT_BLOCK) {
        socks_reply(cfd, 2); /* connection not allowed by ruleset */
        core_log(LOG_INFO, "blocked %s:%d%s%s", name, f.dst_port, f.plugin[0] ? " by " : "", f.plugin);
        cJSON *ev = cJSON_CreateObject();
        cJSON_AddStringToObject(ev, "type", "blocked");
        cJSON_AddStringToObject(ev, "host", name);
        if (f.plugin[0]) cJSON_AddStringToObject(ev, "plugin", f.plugin);
        cJSON_AddBoolToObject(ev, "notify", notify);
        emit(ev);
        record(&f);
        return;
    }

    struct addrinfo *ai = NULL;
    int gai = resolve(over[0] ? over : name, f.dst_port, numeric || over[0], &ai), err = 0, fd = -1;
    if (gai != 0) {
        fail(&f, "dns", "resolve", gai_strerror(gai));
        socks_reply(cfd, 4);
        record(&f);
        return;
    }
    fd = connect_any(ai, CONNECT_TIMEOUT_MS, &g_stopping, &err, f.dst_ip, sizeof f.dst_ip);
    freeaddrinfo(ai);
    pthread_mutex_lock(&g_mu);
    c->rfd = fd;
    if (fd >= 0 && g_stopping) shutdown(fd, SHUT_RDWR);
    pthread_mutex_unlock(&g_mu);
    if (fd < 0) {
        fail(&f, "connect", "connect", strerror(err));
        socks_reply(cfd, err == ECONNREFUSED ? 5 : err == ENETUNREACH ? 3 : 4);
        record(&f);
        return;
    }
    socks_reply(cfd, 0);
    resolve_app(c, &f);
    relay(c, &f, now_ms());
    record(&f);
}

static void *conn_main(void *arg)
{
    conn_t *c = arg;
    serve(c);
    pthread_mutex_lock(&g_mu);
    for (conn_t **p = &g_conns; *p; p = &(*p)->next)
        if (*p == c) {
            *p = c->next;
            break;
        }
    close(c->cfd);
    if (c->rfd >= 0) close(c->rfd);
    free(c);
    g_nconn--;
    pthread_cond_broadcast(&g_cv);
    pthread_mutex_unlock(&g_mu);
    return NULL;
}

static void *accept_main(void *arg)
{
    (void)arg;
    for (;;) {
        conn_t *c = calloc(1, sizeof *c);
        socklen_t len = sizeof c->peer;
        c->rfd = -1;
        c->cfd = accept4(g_lfd, (struct sockaddr *)&c->peer, &len, SOCK_CLOEXEC);
        pthread_mutex_lock(&g_mu);
        int stopping = g_stopping;
        if (c->cfd >= 0 && !stopping) {
            c->next = g_conns;
            g_conns = c;
            g_nconn++;
        }
        pthread_mutex_unlock(&g_mu);
        if (c->cfd < 0 || stopping) {
            if (c->cfd >= 0) close(c->cfd);
            free(c);
            if (stopping) return NULL;
            usleep(10000); /* e.g. out of descriptors: don't spin */
            continue;
        }
        pthread_t t;
        if (pthread_create(&t, NULL, conn_main, c) == 0) pthread_detach(t);
        else conn_main(c);
    }
}

static const char *split_authority(char *auth, char **user, char **pass, char **host, int *port, int def);

static int listen_on(const char *addr)
{
    char copy[300], *user, *pass, *host;
    int port;
    struct addrinfo *ai = NULL;
    snprintf(copy, sizeof copy, "%s", addr);
    if (split_authority(copy, &user, &pass, &host, &port, 0) || !port || resolve(host, port, 0, &ai) != 0) {
        errno = EINVAL;
        return -1;
    }
    int fd = socket(ai->ai_family, SOCK_STREAM | SOCK_CLOEXEC, 0), one = 1;
    if (fd >= 0) setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (fd >= 0 && (bind(fd, ai->ai_addr, ai->ai_addrlen) != 0 || listen(fd, 128) != 0)) {
        close(fd);
        fd = -1;
    }
    freeaddrinfo(ai);
    return fd;
}

/* ---- exports: lifecycle ---- */

EXPORT const char *gt_version(void)
{
    return "0.1.0-standin (plain C stand-in, not the real engine)";
}

/* Forgets the running engine's config, callbacks and debug log (under g_ctl). */
static void drop_engine(void)
{
    pthread_mutex_lock(&g_mu);
    g_running = 0;
    g_lfd = -1;
    config_free(&g_cfg);
    memset(&g_cb, 0, sizeof g_cb);
    pthread_mutex_unlock(&g_mu);
    dbg_apply(&g_cfg);
}

EXPORT int gt_start(const char *config_json, int tun_fd, const gt_host_callbacks *callbacks)
{
    (void)tun_fd; /* tun mode is unsupported, so no adapter is ever used */
    config_t c;
    pthread_mutex_lock(&g_ctl);
    int rc = g_running ? GT_ERR_ALREADY_RUNNING : config_parse(config_json, &c);
    if (rc != GT_OK) {
        if (rc != GT_ERR_ALREADY_RUNNING) config_free(&c);
        pthread_mutex_unlock(&g_ctl);
        return rc;
    }
    pthread_mutex_lock(&g_mu);
    g_cb = callbacks ? *callbacks : (gt_host_callbacks){ 0 };
    g_cfg = c;
    memset(&g_st, 0, sizeof g_st); /* counters and flow ids start over with each engine */
    g_ring_len = g_ring_head = 0;
    ring_apply(&g_cfg);
    g_stopping = 0;
    clock_gettime(CLOCK_MONOTONIC, &g_started);
    pthread_mutex_unlock(&g_mu);
    dbg_apply(&g_cfg);
    if ((g_lfd = listen_on(c.listen)) < 0) {
        core_log(LOG_ERROR, "cannot listen on %s: %s", c.listen, strerror(errno));
        rc = GT_ERR_IO;
    } else if (pthread_create(&g_accept, NULL, accept_main, NULL) != 0) {
        close(g_lfd);
        rc = GT_ERR_INTERNAL;
    }
    if (rc != GT_OK) {
        drop_engine();
    } else {
        g_running = 1;
        core_log(LOG_INFO, "%s: socks mode on %s; %d block, %d allow, %d desync rules, %d plugin lists, flowlog %s",
                 gt_version(), c.listen, c.block.n, c.allow.n, c.desync.n, c.nplugins, c.flowlog ? "on" : "off");
        emit_state("running");
    }
    pthread_mutex_unlock(&g_ctl);
    return rc;
}

EXPORT int gt_stop(void)
{
    pthread_mutex_lock(&g_ctl);
    if (!g_running) {
        pthread_mutex_unlock(&g_ctl);
        return GT_ERR_NOT_RUNNING;
    }
    pthread_mutex_lock(&g_mu);
    g_stopping = 1;
    pthread_mutex_unlock(&g_mu);
    shutdown(g_lfd, SHUT_RDWR);
    pthread_join(g_accept, NULL);
    close(g_lfd);
    pthread_mutex_lock(&g_mu);
    for (conn_t *c = g_conns; c; c = c->next) {
        shutdown(c->cfd, SHUT_RDWR);
        if (c->rfd >= 0) shutdown(c->rfd, SHUT_RDWR);
    }
    while (g_nconn > 0) pthread_cond_wait(&g_cv, &g_mu);
    pthread_mutex_unlock(&g_mu);
    core_log(LOG_INFO, "stopped after %lld flows", (long long)g_st.flows_total);
    emit_state("stopped");
    drop_engine();
    pthread_mutex_unlock(&g_ctl);
    return GT_OK;
}

EXPORT int gt_reload(const char *config_json)
{
    config_t c;
    pthread_mutex_lock(&g_ctl);
    if (!g_running) {
        pthread_mutex_unlock(&g_ctl);
        return GT_ERR_NOT_RUNNING;
    }
    int rc = config_parse(config_json, &c);
    if (rc != GT_OK) {
        config_free(&c);
        pthread_mutex_unlock(&g_ctl);
        core_log(LOG_WARN, "reload refused: %s", rc == GT_ERR_UNSUPPORTED ? "tun mode is unsupported" : "invalid config");
        return rc;
    }
    pthread_mutex_lock(&g_mu);
    if (strcmp(c.listen, g_cfg.listen) != 0) {
        free(c.listen);
        c.listen = strdup(g_cfg.listen); /* the listener stays until the next start */
    }
    config_t old = g_cfg;
    g_cfg = c;
    ring_apply(&g_cfg);
    pthread_mutex_unlock(&g_mu);
    config_free(&old);
    dbg_apply(&g_cfg);
    core_log(LOG_INFO, "reloaded: %d block, %d allow, %d desync rules, %d plugin lists, flowlog %s",
             c.block.n, c.allow.n, c.desync.n, c.nplugins, c.flowlog ? "on" : "off");
    pthread_mutex_unlock(&g_ctl);
    return GT_OK;
}

EXPORT int gt_network_changed(void)
{
    if (!g_running) return GT_ERR_NOT_RUNNING;
    core_log(LOG_INFO, "network changed; new connections use the current routes");
    return GT_OK;
}

EXPORT void gt_string_free(char *s)
{
    free(s);
}

/* ---- exports: counters and flows ---- */

EXPORT char *gt_stats_json(void)
{
    cJSON *o = cJSON_CreateObject();
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    pthread_mutex_lock(&g_mu);
    cJSON_AddStringToObject(o, "state", g_running && !g_stopping ? "running" : "stopped");
    cJSON_AddNumberToObject(o, "uptime_s", g_running ? (double)(t.tv_sec - g_started.tv_sec) : 0);
    cJSON_AddNumberToObject(o, "bytes_up", (double)g_st.bytes_up);
    cJSON_AddNumberToObject(o, "bytes_down", (double)g_st.bytes_down);
    cJSON_AddNumberToObject(o, "flows_active", (double)g_st.flows_active);
    cJSON_AddNumberToObject(o, "flows_total", (double)g_st.flows_total);
    cJSON_AddNumberToObject(o, "blocked_total", (double)g_st.blocked);
    cJSON_AddNumberToObject(o, "desynced_total", (double)g_st.desynced);
    cJSON_AddNumberToObject(o, "dns_queries", (double)g_st.dns_queries);
    cJSON_AddStringToObject(o, "dns_upstream", "system");
    cJSON_AddNumberToObject(o, "last_flow_id", (double)g_st.seq);
    cJSON_AddNumberToObject(o, "flows_ok", (double)g_st.ok);
    cJSON_AddNumberToObject(o, "flows_failed", (double)g_st.failed);
    pthread_mutex_unlock(&g_mu);
    return finish(o);
}

EXPORT char *gt_flows_since_json(uint64_t after_id, uint32_t max)
{
    cJSON *o = cJSON_CreateObject(), *arr = cJSON_AddArrayToObject(o, "flows");
    pthread_mutex_lock(&g_mu);
    uint32_t n = 0;
    for (int i = 0; i < g_ring_len && n < max; i++) {
        const flow_t *f = &g_ring[(g_ring_head + i) % g_ring_cap];
        if (f->id <= after_id) continue;
        cJSON *r = cJSON_CreateObject();
        cJSON_AddNumberToObject(r, "id", (double)f->id);
        cJSON_AddNumberToObject(r, "t_start", (double)f->t_start);
        cJSON_AddNumberToObject(r, "t_end", (double)f->t_end);
        cJSON_AddStringToObject(r, "app", f->app);
        cJSON_AddStringToObject(r, "proto", "tcp");
        cJSON_AddStringToObject(r, "dst_ip", f->dst_ip);
        cJSON_AddNumberToObject(r, "dst_port", f->dst_port);
        cJSON_AddStringToObject(r, "host", f->host);
        cJSON_AddStringToObject(r, "sni", "");
        cJSON_AddStringToObject(r, "action", ACTIONS[f->action]);
        cJSON_AddStringToObject(r, "strategy", "");
        cJSON_AddStringToObject(r, "plugin", f->plugin);
        cJSON_AddNumberToObject(r, "bytes_up", (double)f->up);
        cJSON_AddNumberToObject(r, "bytes_down", (double)f->down);
        cJSON_AddStringToObject(r, "error", f->error);
        cJSON_AddStringToObject(r, "error_kind", f->error_kind);
        cJSON_AddStringToObject(r, "outbound", f->action == ACT_BLOCK ? "" : "direct");
        if (f->ttfb_ms >= 0) cJSON_AddNumberToObject(r, "ttfb_ms", (double)f->ttfb_ms);
        cJSON_AddStringToObject(r, "close", f->close);
        cJSON_AddStringToObject(r, "resolved_by", f->resolved_by);
        cJSON_AddStringToObject(r, "fallback", "");
        cJSON_AddStringToObject(r, "reason", "");
        cJSON_AddItemToArray(arr, r);
        n++;
    }
    cJSON_AddNumberToObject(o, "last_id", g_ring_len ? (double)g_ring[(g_ring_head + g_ring_len - 1) % g_ring_cap].id : 0);
    pthread_mutex_unlock(&g_mu);
    return finish(o);
}

/* ---- exports: probe and outbound test ---- */

/* {"domains":[...],"timeout_ms":N}: per domain, the system resolver's addresses and a TCP connect
 * to port 443 within the timeout. There is no DoH and no strategy search in the stand-in. */
EXPORT char *gt_probe_json(const char *request)
{
    cJSON *req = request ? cJSON_Parse(request) : NULL, *o = cJSON_CreateObject();
    cJSON *results = cJSON_AddArrayToObject(o, "results"), *d;
    const cJSON *tm = cJSON_GetObjectItemCaseSensitive(req, "timeout_ms");
    int timeout = cJSON_IsNumber(tm) && tm->valuedouble >= 100 ? (int)tm->valuedouble : 5000;
    if (timeout > 60000) timeout = 60000;
    if (!cJSON_IsObject(req)) cJSON_AddStringToObject(o, "error", "request must be a JSON object");
    cJSON_ArrayForEach(d, cJSON_GetObjectItemCaseSensitive(req, "domains")) {
        if (!cJSON_IsString(d)) continue;
        cJSON *r = cJSON_CreateObject(), *ips = cJSON_CreateArray();
        struct addrinfo *ai = NULL;
        int err = 0, ok = 0;
        char ip[INET6_ADDRSTRLEN];
        if (resolve(d->valuestring, 443, 0, &ai) == 0) {
            for (struct addrinfo *a = ai; a; a = a->ai_next) {
                addr_text(a->ai_addr, ip, sizeof ip);
                int dup = 0;
                const cJSON *x;
                cJSON_ArrayForEach(x, ips) dup |= strcmp(x->valuestring, ip) == 0;
                if (!dup) cJSON_AddItemToArray(ips, cJSON_CreateString(ip));
            }
            int fd = connect_any(ai, timeout, NULL, &err, ip, sizeof ip);
            if ((ok = fd >= 0)) close(fd);
            freeaddrinfo(ai);
        }
        cJSON_AddStringToObject(r, "domain", d->valuestring);
        cJSON_AddBoolToObject(r, "dns_poisoned", 0);
        cJSON_AddBoolToObject(r, "ip_blocked", 0);
        cJSON_AddBoolToObject(r, "tls_plain_ok", ok);
        cJSON_AddNullToObject(r, "working_strategy");
        cJSON_AddStringToObject(r, "verdict", ok ? "WORKS_WITHOUT_VPN" : "not_accessible");
        cJSON_AddItemToObject(r, "system_ips", ips);
        cJSON_AddArrayToObject(r, "doh_ips");
        cJSON_AddItemToArray(results, r);
    }
    cJSON_Delete(req);
    return finish(o);
}

static char *ok_outbound(cJSON *outbound)
{
    cJSON *r = cJSON_CreateObject();
    cJSON_AddBoolToObject(r, "ok", 1);
    cJSON_AddItemToObject(r, "outbound", outbound);
    return finish(r);
}

static char *fail_json(const char *error)
{
    cJSON *o = cJSON_CreateObject();
    cJSON_AddBoolToObject(o, "ok", 0);
    cJSON_AddStringToObject(o, "error", error);
    return finish(o);
}

/* A TCP connect to the outbound's server and port; the target is not used by the stand-in. */
EXPORT char *gt_outbound_test_json(const char *outbound, const char *target)
{
    (void)target;
    cJSON *o = outbound ? cJSON_Parse(outbound) : NULL;
    const char *server = jstr(o, "server");
    const cJSON *port = cJSON_GetObjectItemCaseSensitive(o, "server_port");
    char *res, msg[300], ip[INET6_ADDRSTRLEN];
    if (!cJSON_IsObject(o)) res = fail_json("outbound must be a JSON object");
    else if (cJSON_IsObject(cJSON_GetObjectItemCaseSensitive(o, "peer_public_key")))
        res = fail_json("a WireGuard outbound runs over UDP; the stand-in tests TCP only");
    else if (!server || !*server || !cJSON_IsNumber(port) || port->valueint <= 0 || port->valueint > 65535)
        res = fail_json("outbound needs server and server_port");
    else {
        struct addrinfo *ai = NULL;
        int gai = resolve(server, port->valueint, 0, &ai), err = 0;
        long t0 = now_ms();
        int fd = gai ? -1 : connect_any(ai, 5000, NULL, &err, ip, sizeof ip);
        if (ai) freeaddrinfo(ai);
        if (fd >= 0) {
            close(fd);
            cJSON *r = cJSON_CreateObject();
            cJSON_AddBoolToObject(r, "ok", 1);
            cJSON_AddNumberToObject(r, "ms", (double)(now_ms() - t0));
            res = finish(r);
        } else {
            snprintf(msg, sizeof msg, "%s %s:%d: %s", gai ? "resolve" : "connect", server, port->valueint,
                     gai ? gai_strerror(gai) : strerror(err));
            res = fail_json(msg);
        }
    }
    cJSON_Delete(o);
    return res;
}

/* ---- exports: outbound parse ---- */

static void pct_decode(char *s)
{
    char *w = s;
    for (char *r = s; *r; r++) {
        if (*r == '%' && isxdigit((unsigned char)r[1]) && isxdigit((unsigned char)r[2])) {
            char hex[3] = { r[1], r[2], 0 };
            *w++ = (char)strtol(hex, NULL, 16);
            r += 2;
        } else {
            *w++ = *r;
        }
    }
    *w = 0;
}

/* Standard or URL-safe base64, padding optional; returns a new string or NULL. */
static char *b64_decode(const char *in)
{
    size_t n = strlen(in);
    char *out = malloc(n + 1), *w = out;
    unsigned acc = 0;
    int bits = 0;
    for (const char *p = in; *p && *p != '='; p++) {
        const char *a = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        int v = *p == '-' ? 62 : *p == '_' ? 63 : strchr(a, *p) ? (int)(strchr(a, *p) - a) : -1;
        if (v < 0 || !*p) {
            free(out);
            return NULL;
        }
        acc = acc << 6 | v;
        if ((bits += 6) >= 8) *w++ = (char)(acc >> (bits -= 8));
    }
    *w = 0;
    return out;
}

/* Splits "[user[:pass]@]host[:port]" in place; port falls back to def. */
static const char *split_authority(char *auth, char **user, char **pass, char **host, int *port, int def)
{
    char *at = strrchr(auth, '@');
    *user = *pass = NULL;
    if (at) {
        *at = 0;
        *user = auth;
        char *colon = strchr(auth, ':');
        if (colon) {
            *colon = 0;
            *pass = colon + 1;
        }
        auth = at + 1;
    }
    char *colon = strrchr(auth, ':');
    if (colon && (auth[0] != '[' || colon > strchr(auth, ']'))) {
        char *end;
        long p = strtol(colon + 1, &end, 10);
        if (*end || p <= 0 || p > 65535) return "invalid port in URL";
        *colon = 0;
        *port = (int)p;
    } else {
        *port = def;
    }
    if (auth[0] == '[') {
        auth++;
        char *close = strchr(auth, ']');
        if (!close) return "invalid IPv6 host in URL";
        *close = 0;
    }
    if (!*auth) return "missing host in URL";
    *host = auth;
    return NULL;
}

/* A WireGuard config text: [Interface] and [Peer] sections of Key = Value lines. */
static char *parse_wireguard(char *text)
{
    cJSON *o = cJSON_CreateObject(), *peer = cJSON_CreateObject(), *addr = cJSON_CreateArray(), *amn = NULL;
    cJSON_AddStringToObject(o, "type", "wireguard");
    const char *section = "";
    char *save = NULL;
    for (char *line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
        line = trim(line);
        if (!*line || line[0] == '#' || line[0] == ';') continue;
        if (line[0] == '[') {
            section = strcasecmp(line, "[Interface]") == 0 ? "i" : strcasecmp(line, "[Peer]") == 0 ? "p" : "";
            continue;
        }
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        char *k = trim(line), *v = trim(eq + 1);
        if (*section == 'i') {
            if (strcasecmp(k, "PrivateKey") == 0) cJSON_AddStringToObject(o, "PrivateKey", v);
            else if (strcasecmp(k, "MTU") == 0) cJSON_AddNumberToObject(o, "mtu", atoi(v));
            else if (strcasecmp(k, "Address") == 0) {
                char *s2 = NULL;
                for (char *a = strtok_r(v, ", ", &s2); a; a = strtok_r(NULL, ", ", &s2))
                    cJSON_AddItemToArray(addr, cJSON_CreateString(a));
            } else if (k[0] == 'J' || (strchr("SHI", k[0]) && isdigit((unsigned char)k[1]) && !k[2])) {
                if (!amn) amn = cJSON_CreateObject(); /* AmneziaWG: Jc, Jmin, Jmax, S1.., H1.., I1.. */
                cJSON_AddStringToObject(amn, k, v);
            }
        } else if (*section == 'p') {
            if (strcasecmp(k, "PublicKey") == 0) cJSON_AddStringToObject(peer, "public_key", v);
            else if (strcasecmp(k, "Endpoint") == 0) cJSON_AddStringToObject(peer, "server", v);
            else if (strcasecmp(k, "PresharedKey") == 0) cJSON_AddStringToObject(peer, "pre_shared_key", v);
            else if (strcasecmp(k, "PersistentKeepalive") == 0 && atoi(v) > 0)
                cJSON_AddNumberToObject(peer, "persistent_keepalive_interval", atoi(v));
        }
    }
    cJSON_AddItemToObject(o, "address", addr);
    cJSON_AddItemToObject(o, "peer_public_key", peer);
    if (amn) cJSON_AddItemToObject(o, "amnezia", amn);
    const char *missing = !jstr(o, "PrivateKey") ? "WireGuard config has no PrivateKey"
                        : !jstr(peer, "public_key") ? "WireGuard config has no [Peer] PublicKey"
                        : !jstr(peer, "server") ? "WireGuard config has no [Peer] Endpoint" : NULL;
    if (!missing) return ok_outbound(o);
    cJSON_Delete(o);
    return fail_json(missing);
}

/* The link forms the client imports -> {ok:true, outbound:{...}} in RouteConfig's field names. */
EXPORT char *gt_outbound_parse_json(const char *text)
{
    static const struct { const char *scheme, *type; int port; } kinds[] = {
        { "socks5://", "socks", 1080 }, { "socks://", "socks", 1080 }, { "http://", "http", 8080 },
        { "https://", "https", 443 }, { "ss://", "shadowsocks", 8388 }, { "vless://", "vless", 443 },
    };
    char *buf = strdup(text ? text : ""), *t = trim(buf), *res = NULL;
    if (strstr(t, "[Interface]")) {
        res = parse_wireguard(t);
        free(buf);
        return res;
    }
    int k = -1;
    for (int i = 0; i < 6; i++)
        if (strncasecmp(t, kinds[i].scheme, strlen(kinds[i].scheme)) == 0) k = i;
    if (k < 0) {
        free(buf);
        return fail_json("unsupported URL scheme (socks5, http, https, ss, vless or a WireGuard config)");
    }
    char *rest = t + strlen(kinds[k].scheme), *frag = strchr(rest, '#'), *query = NULL;
    if (frag) *frag++ = 0;
    if ((query = strchr(rest, '?'))) *query++ = 0;
    char *slash = strchr(rest, '/');
    if (slash) *slash = 0;
    char *user, *pass, *host, *decoded = NULL;
    int port;
    if (k == 4 && !strchr(rest, '@') && (decoded = b64_decode(rest))) rest = decoded; /* ss://base64(all) */
    const char *err = split_authority(rest, &user, &pass, &host, &port, kinds[k].port);
    cJSON *o = cJSON_CreateObject();
    cJSON_AddStringToObject(o, "type", kinds[k].type);
    if (frag && *frag) {
        pct_decode(frag);
        cJSON_AddStringToObject(o, "name", frag);
    }
    if (!err) {
        cJSON_AddStringToObject(o, "server", host);
        cJSON_AddNumberToObject(o, "server_port", port);
    }
    if (!err && user) pct_decode(user);
    if (!err && pass) pct_decode(pass);
    if (!err && k == 4) { /* ss: userinfo is base64(method:password) or method:password */
        char *info = user && !pass ? b64_decode(user) : NULL, *colon;
        if (info && (colon = strchr(info, ':'))) {
            *colon = 0;
            cJSON_AddStringToObject(o, "method", info);
            cJSON_AddStringToObject(o, "password", colon + 1);
        } else if (user && pass) {
            cJSON_AddStringToObject(o, "method", user);
            cJSON_AddStringToObject(o, "password", pass);
        } else {
            err = "invalid ss:// URL: no method and password";
        }
        free(info);
    } else if (!err && k == 5) { /* vless: uuid@host:port?type=ws&security=tls&sni=..&path=..&host=.. */
        if (!user) err = "invalid vless:// URL: no uuid";
        else cJSON_AddStringToObject(o, "uuid", user);
        const char *transport = "tcp", *security = "none";
        char *s2 = NULL;
        for (char *kv = query ? strtok_r(query, "&", &s2) : NULL; kv; kv = strtok_r(NULL, "&", &s2)) {
            char *v = strchr(kv, '=');
            if (!v) continue;
            *v++ = 0;
            pct_decode(v);
            if (strcmp(kv, "type") == 0 && strcmp(v, "ws") == 0) transport = "websocket";
            else if (strcmp(kv, "security") == 0 && strcmp(v, "none") != 0 && *v) security = "tls";
            else if (strcmp(kv, "sni") == 0) cJSON_AddStringToObject(o, "sni", v);
            else if (strcmp(kv, "path") == 0) cJSON_AddStringToObject(o, "ws_path", v);
            else if (strcmp(kv, "host") == 0) cJSON_AddStringToObject(o, "ws_host", v);
        }
        cJSON_AddStringToObject(o, "transport", transport);
        cJSON_AddStringToObject(o, "security", security);
    } else if (!err) {
        if (user && *user) cJSON_AddStringToObject(o, "username", user);
        if (pass && *pass) cJSON_AddStringToObject(o, "password", pass);
    }
    if (err) cJSON_Delete(o);
    res = err ? fail_json(err) : ok_outbound(o);
    free(decoded);
    free(buf);
    return res;
}

/* ---- exports: domain check ---- */

EXPORT char *gt_domain_check_json(const char *entry)
{
    char rule[300];
    const char *why = domain_rule(entry, rule, sizeof rule);
    cJSON *o = cJSON_CreateObject();
    cJSON_AddBoolToObject(o, "ok", !why);
    if (why) cJSON_AddStringToObject(o, "reason", why);
    else cJSON_AddStringToObject(o, "rule", rule);
    return finish(o);
}

/* ---- exports: plugins ---- */

/* The stand-in's own catalog: Scam Shield, whose source is the list shipped beside the library. */
EXPORT char *gt_plugin_builtin_json(void)
{
    cJSON *o = cJSON_CreateObject(), *list = cJSON_AddArrayToObject(o, "plugins"), *p = cJSON_CreateObject();
    cJSON_AddStringToObject(p, "id", "gt.scam");
    cJSON_AddStringToObject(p, "name", "Scam Shield");
    cJSON_AddStringToObject(p, "type", "blocklist");
    cJSON_AddStringToObject(p, "action", "block");
    cJSON_AddNumberToObject(cJSON_AddObjectToObject(p, "update"), "interval_hours", 24);
    cJSON *src = cJSON_CreateObject();
    cJSON_AddStringToObject(src, "name", "Stand-in sample scam list");
    cJSON_AddStringToObject(src, "file", SCAM_LIST);
    cJSON_AddStringToObject(src, "format", "domains");
    cJSON_AddItemToArray(cJSON_AddArrayToObject(p, "sources"), src);
    cJSON_AddStringToObject(p, "homepage", "https://scam-shield.example/");
    cJSON_AddStringToObject(p, "report_url", "https://scam-shield.example/report");
    cJSON_AddStringToObject(p, "license", "CC0-1.0");
    cJSON_AddItemToArray(list, p);
    return finish(o);
}

static char *compile_result(const char *id, const char *error, int entries, int unchanged, long at)
{
    cJSON *o = cJSON_CreateObject();
    cJSON_AddBoolToObject(o, "ok", !error);
    cJSON_AddStringToObject(o, "id", id ? id : "");
    if (error) {
        cJSON_AddStringToObject(o, "error", error);
        return finish(o);
    }
    cJSON_AddNumberToObject(o, "entries", entries);
    cJSON_AddBoolToObject(o, "unchanged", unchanged);
    cJSON_AddNumberToObject(o, "updated_at", (double)at);
    return finish(o);
}

/* Reads the manifest's first source (a file of domains, one a line, # comments; a relative name
 * is looked up beside this library), keeps the entries that are plain domain rules, and writes
 * rules_dir/<id>.fst (sorted unique lines) and <id>.meta.json. An unchanged .fst is left alone. */
EXPORT char *gt_plugin_compile_json(const char *manifest_json, const char *rules_dir)
{
    cJSON *m = manifest_json ? cJSON_Parse(manifest_json) : NULL;
    const char *id = jstr(m, "id");
    const char *file = jstr(cJSON_GetArrayItem(cJSON_GetObjectItemCaseSensitive(m, "sources"), 0), "file");
    char path[8192], dir[4096], rule[300], fst[4200], meta[4200], msg[8400];
    char *text = NULL, *save = NULL, *res = NULL, *out = NULL, *old = NULL, *mtext = NULL;
    if (!safe_id(id) || !file || !rules_dir || !*rules_dir) {
        res = compile_result(id, "manifest needs a safe id and a source file, and rules_dir is required", 0, 0, 0);
        goto done;
    }
    lib_dir(dir, sizeof dir);
    snprintf(path, sizeof path, "%s%s%s", file[0] == '/' ? "" : dir, file[0] == '/' ? "" : "/", file);
    if (!(text = read_file(path, NULL))) {
        snprintf(msg, sizeof msg, "cannot read source %s: %s", path, strerror(errno));
        res = compile_result(id, msg, 0, 0, 0);
        goto done;
    }
    list_t doms = { 0 };
    int skipped = 0, entries = 0;
    for (char *line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
        if (strchr(line, '#')) *strchr(line, '#') = 0;
        if (!*trim(line)) continue;
        if (domain_rule(line, rule, sizeof rule) || strpbrk(rule, "/*?")) skipped++;
        else list_add(&doms, rule);
    }
    qsort(doms.v, doms.n, sizeof(char *), cmp_str);
    size_t len = 0, old_len = 0;
    FILE *mf = open_memstream(&out, &len);
    for (int i = 0; i < doms.n; i++)
        if (i == 0 || strcmp(doms.v[i], doms.v[i - 1]) != 0) entries += fprintf(mf, "%s\n", doms.v[i]) > 0;
    fclose(mf);
    list_free(&doms);

    snprintf(fst, sizeof fst, "%s/%s.fst", rules_dir, id);
    snprintf(meta, sizeof meta, "%s/%s.meta.json", rules_dir, id);
    mkdir(rules_dir, 0755);
    old = read_file(fst, &old_len);
    int unchanged = old && old_len == len && memcmp(old, out, len) == 0;
    long now = time(NULL);
    cJSON *mj = cJSON_CreateObject();
    cJSON_AddStringToObject(mj, "id", id);
    cJSON_AddNumberToObject(mj, "updated_at", (double)now);
    cJSON_AddNumberToObject(mj, "entries", entries);
    cJSON_AddNumberToObject(mj, "skipped", skipped);
    cJSON_AddStringToObject(mj, "source", path);
    mtext = finish(mj);
    if ((!unchanged && write_file(fst, out, len) != 0) || write_file(meta, mtext, strlen(mtext)) != 0) {
        snprintf(msg, sizeof msg, "cannot write into %s: %s", rules_dir, strerror(errno));
        res = compile_result(id, msg, 0, 0, 0);
    } else {
        res = compile_result(id, NULL, entries, unchanged, now);
    }
done:
    free(text);
    free(out);
    free(old);
    free(mtext);
    cJSON_Delete(m);
    return res;
}

/* The compiled copy on disk: <id>.meta.json with the entry count of <id>.fst; NULL when absent. */
EXPORT char *gt_plugin_info_json(const char *rules_dir, const char *id)
{
    if (!rules_dir || !safe_id(id)) return NULL;
    char path[4200];
    snprintf(path, sizeof path, "%s/%s.meta.json", rules_dir, id);
    char *text = read_file(path, NULL);
    cJSON *meta = text ? cJSON_Parse(text) : NULL;
    free(text);
    snprintf(path, sizeof path, "%s/%s.fst", rules_dir, id);
    if (!cJSON_IsObject(meta) || access(path, R_OK) != 0) {
        cJSON_Delete(meta);
        return NULL;
    }
    list_t doms = load_fst(rules_dir, id);
    cJSON_DeleteItemFromObjectCaseSensitive(meta, "entries");
    cJSON_AddBoolToObject(meta, "ok", 1);
    cJSON_AddNumberToObject(meta, "entries", doms.n);
    list_free(&doms);
    return finish(meta);
}
