/* Stands in for fennec.dll, the maker's Fennec core: the relay client (names, directory, pages,
   downloads, forms, site requests over TCP to the stand-in relay, relay.py, on loopback only),
   the store of saved copies, and the page engine for "light PML" pages (described at the engine below). */
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define PORT 7717
#define CHAT "fennec-test.pat"

/* ---- text building ------------------------------------------------------ */

typedef struct { char *p; size_t n, cap; } buf;

static void put(buf *b, const void *s, size_t n)
{
    if (b->n + n + 1 > b->cap) { b->cap = (b->n + n + 1) * 2; b->p = realloc(b->p, b->cap); }
    memcpy(b->p + b->n, s, n); b->n += n; b->p[b->n] = 0;
}
static void puts_(buf *b, const char *s) { put(b, s, strlen(s)); }
static void putf(buf *b, const char *fmt, ...)
{
    char t[512]; va_list a; va_start(a, fmt); int n = vsnprintf(t, sizeof t, fmt, a); va_end(a);
    put(b, t, n < (int)sizeof t ? (size_t)n : sizeof t - 1);
}
static void putj(buf *b, const char *s, size_t n)   /* a JSON string */
{
    puts_(b, "\"");
    for (size_t i = 0; i < n; i++)
    {
        unsigned char c = s[i];
        if (c == '"' || c == '\\') { char e[2] = { '\\', c }; put(b, e, 2); }
        else if (c == '\n') puts_(b, "\\n");
        else if (c < 32) putf(b, "\\u%04x", c);
        else put(b, &c, 1);
    }
    puts_(b, "\"");
}
static void put64(buf *b, const unsigned char *s, size_t n)   /* a base64 JSON string */
{
    static const char t[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    puts_(b, "\"");
    for (size_t i = 0; i < n; i += 3)
    {
        uint32_t v = s[i] << 16 | (i + 1 < n ? s[i + 1] << 8 : 0) | (i + 2 < n ? s[i + 2] : 0);
        char o[4] = { t[v >> 18], t[v >> 12 & 63], i + 1 < n ? t[v >> 6 & 63] : '=', i + 2 < n ? t[v & 63] : '=' };
        put(b, o, 4);
    }
    puts_(b, "\"");
}
static char *take(buf *b) { if (!b->p) put(b, "", 0); return b->p; }
static char *dupn(const void *s, size_t n) { char *d = malloc(n + 1); if (n) memcpy(d, s, n); d[n] = 0; return d; }

static char *fail(const char *step, const char *error)
{
    buf b = { 0 };
    puts_(&b, "{\"ok\":false,\"step\":"); putj(&b, step, strlen(step));
    puts_(&b, ",\"error\":"); putj(&b, error, strlen(error)); puts_(&b, "}");
    return take(&b);
}

void fennec_free(char *s) { free(s); }
void fennec_free_bytes(void *p, size_t len) { (void)len; free(p); }

/* ---- SHA-256 ------------------------------------------------------------ */

static void sha256(const unsigned char *m, size_t n, unsigned char out[32])
{
    static const uint32_t k[64] = {
        0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,
        0xd807aa98,0x12835b01,0x243185be,0x550c7dc3,0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,
        0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,
        0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,0x06ca6351,0x14292967,
        0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,
        0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,
        0x19a4c116,0x1e376c08,0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,
        0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2 };
    uint32_t h[8] = { 0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19 };
    size_t total = (n + 9 + 63) / 64 * 64;
    unsigned char *p = calloc(total, 1);
    memcpy(p, m, n); p[n] = 0x80;
    for (int i = 0; i < 8; i++) p[total - 1 - i] = (unsigned char)((uint64_t)n * 8 >> (8 * i));
#define R(x, c) ((x) >> (c) | (x) << (32 - (c)))
    for (size_t o = 0; o < total; o += 64)
    {
        uint32_t w[64], v[8];
        for (int i = 0; i < 16; i++) w[i] = (uint32_t)p[o + 4 * i] << 24 | p[o + 4 * i + 1] << 16 | p[o + 4 * i + 2] << 8 | p[o + 4 * i + 3];
        for (int i = 16; i < 64; i++)
            w[i] = w[i - 16] + (R(w[i - 15], 7) ^ R(w[i - 15], 18) ^ w[i - 15] >> 3) + w[i - 7] + (R(w[i - 2], 17) ^ R(w[i - 2], 19) ^ w[i - 2] >> 10);
        memcpy(v, h, sizeof v);
        for (int i = 0; i < 64; i++)
        {
            uint32_t t1 = v[7] + (R(v[4], 6) ^ R(v[4], 11) ^ R(v[4], 25)) + ((v[4] & v[5]) ^ (~v[4] & v[6])) + k[i] + w[i];
            uint32_t t2 = (R(v[0], 2) ^ R(v[0], 13) ^ R(v[0], 22)) + ((v[0] & v[1]) ^ (v[0] & v[2]) ^ (v[1] & v[2]));
            memmove(v + 1, v, 7 * sizeof *v); v[4] += t1; v[0] = t1 + t2;
        }
        for (int i = 0; i < 8; i++) h[i] += v[i];
    }
#undef R
    free(p);
    for (int i = 0; i < 32; i++) out[i] = (unsigned char)(h[i / 4] >> (24 - 8 * (i % 4)));
}

/* ---- the stores: names, directory, relays ------------------------------- */
/* Names ("seq N", "at UNIX", then one name a line), the directory (one site a line) and the
   relays that answered (one address a line) are plain text the program keeps on disk. */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char *zone, *directory, *relays, *network;

static void set(char **store, const void *kept, size_t len) { free(*store); *store = kept ? dupn(kept, len) : NULL; }

/* Calls each line of text (without its newline) until one returns non-zero. */
static int lines(const char *text, int (*each)(const char *, size_t, void *), void *arg)
{
    for (const char *s = text; s && *s; )
    {
        const char *e = strchr(s, '\n'); size_t n = e ? (size_t)(e - s) : strlen(s);
        if (n && each(s, n, arg)) return 1;
        s += n + (e ? 1 : 0);
    }
    return 0;
}
static int is_line(const char *s, size_t n, void *want) { return strlen(want) == n && !memcmp(s, want, n); }
static int is_name(const char *s, size_t n) { return memchr(s, ' ', n) == NULL; }
static int count_name(const char *s, size_t n, void *c) { if (is_name(s, n)) ++*(long *)c; return 0; }
static long field(const char *text, const char *key)
{
    size_t k = strlen(key);
    for (const char *s = text; s && *s; s = strchr(s, '\n') ? strchr(s, '\n') + 1 : "")
        if (!strncmp(s, key, k) && s[k] == ' ') return atol(s + k + 1);
    return 0;
}
static int known(const char *host)
{
    pthread_mutex_lock(&lock);
    int k = lines(zone, is_line, (void *)host);
    pthread_mutex_unlock(&lock);
    return k;
}

void fennec_set_zone(const void *kept, size_t len) { pthread_mutex_lock(&lock); set(&zone, kept, len); pthread_mutex_unlock(&lock); }
void fennec_set_directory(const void *kept, size_t len) { pthread_mutex_lock(&lock); set(&directory, kept, len); pthread_mutex_unlock(&lock); }

/* Relays learned on one network don't carry over to another. */
void fennec_set_network(const char *id)
{
    pthread_mutex_lock(&lock);
    if (!network || strcmp(network, id)) { set(&relays, NULL, 0); set(&network, id, strlen(id)); }
    pthread_mutex_unlock(&lock);
}

int fennec_relays_import(const void *kept, size_t len)
{
    long n = 0;
    pthread_mutex_lock(&lock);
    set(&relays, kept, len); lines(relays, count_name, &n);
    pthread_mutex_unlock(&lock);
    return (int)n;
}

void *fennec_relays_export(size_t *len)
{
    pthread_mutex_lock(&lock);
    *len = relays ? strlen(relays) : 0;
    void *p = relays ? dupn(relays, *len) : NULL;
    pthread_mutex_unlock(&lock);
    return p;
}

char *fennec_zone(const void *kept, size_t len)
{
    char *z = kept ? dupn(kept, len) : NULL;
    long names = 0, at = field(z, "at"), minutes = (time(NULL) - at) / 60;
    lines(z, count_name, &names);
    buf b = { 0 };
    putf(&b, "{\"zone\":{\"names\":%ld,\"seq\":%ld,\"age_text\":", names, field(z, "seq"));
    char age[64] = "";
    if (at > 0) snprintf(age, sizeof age, minutes < 1 ? "Synced just now." : "Synced %ld minutes ago.", minutes);
    putj(&b, age, strlen(age)); puts_(&b, "}}");
    free(z);
    return take(&b);
}

static int list_name(const char *s, size_t n, void *b)
{
    if (!is_name(s, n)) return 0;
    if (((buf *)b)->p[((buf *)b)->n - 1] != '[') puts_(b, ",");
    putj(b, s, n); return 0;
}
char *fennec_sites(void)
{
    buf b = { 0 };
    puts_(&b, "{\"ok\":true,\"sites\":[");
    pthread_mutex_lock(&lock); lines(directory, list_name, &b); pthread_mutex_unlock(&lock);
    puts_(&b, "]}");
    return take(&b);
}

/* ---- talking to a relay ------------------------------------------------- */

typedef struct { int status; char *head, *body; size_t len; char addr[32]; } reply;

static int dial(const char *ip, int wait_ms)
{
    struct sockaddr_in a = { 0 };
    a.sin_family = AF_INET; a.sin_port = htons(PORT);
    if (inet_pton(AF_INET, ip, &a.sin_addr) != 1) return -1;
    if (ntohl(a.sin_addr.s_addr) >> 24 != 127) return -1;   /* loopback only: nothing is sent off this machine */
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    fcntl(fd, F_SETFL, O_NONBLOCK);
    struct pollfd p = { fd, POLLOUT, 0 };
    int err = 0, ready = 0; socklen_t el = sizeof err;
    /* Mono stops threads with signals for its garbage collector, which cuts poll and recv short: they go on. */
    if (!connect(fd, (struct sockaddr *)&a, sizeof a) || errno == EINPROGRESS)
        while ((ready = poll(&p, 1, 1000)) < 0 && errno == EINTR) {}
    if (ready != 1 || getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &el) || err) { close(fd); return -1; }
    fcntl(fd, F_SETFL, 0);
    struct timeval tv = { wait_ms / 1000, wait_ms % 1000 * 1000 };
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    return fd;
}

static int add_relay(const char *s, size_t n, void *addr) { return is_line(s, n, addr); }

/* 0: answered; 1: no relay could be reached; 2: a relay was reached but the exchange broke. */
static int ask(const char *targets, const char *method, const char *path, const char *extra,
               const char *body, size_t blen, int wait_ms, reply *r)
{
    memset(r, 0, sizeof *r);
    buf order = { 0 };
    pthread_mutex_lock(&lock); if (relays) { puts_(&order, relays); puts_(&order, "\n"); } pthread_mutex_unlock(&lock);
    puts_(&order, targets ? targets : "");
    int fd = -1;
    for (char *s = take(&order), *t; fd < 0 && (t = strtok_r(s, ",\n ", &s)) != NULL; )
        if ((fd = dial(t, wait_ms)) >= 0) snprintf(r->addr, sizeof r->addr, "%s", t);
    free(order.p);
    if (fd < 0) return 1;
    pthread_mutex_lock(&lock);
    if (!lines(relays, add_relay, r->addr)) { buf b = { 0 }; puts_(&b, r->addr); puts_(&b, "\n"); if (relays) puts_(&b, relays); free(relays); relays = take(&b); }
    pthread_mutex_unlock(&lock);

    buf q = { 0 };
    putf(&q, "%s %s HTTP/1.0\r\nHost: relay\r\nContent-Length: %zu\r\n", method, path, blen);
    puts_(&q, extra ? extra : ""); puts_(&q, "\r\n"); put(&q, body ? body : "", blen);
    int sent = send(fd, q.p, q.n, MSG_NOSIGNAL) == (ssize_t)q.n;
    free(q.p);
    buf a = { 0 }; char chunk[8192]; ssize_t got;
    while (sent && ((got = recv(fd, chunk, sizeof chunk, 0)) > 0 || (got < 0 && errno == EINTR)))
        if (got > 0) put(&a, chunk, got);
    close(fd);
    char *end = a.p ? strstr(a.p, "\r\n\r\n") : NULL;
    if (!sent || !end || got < 0 || sscanf(a.p, "HTTP/%*s %d", &r->status) != 1) { free(a.p); return 2; }
    r->head = dupn(a.p, end + 2 - a.p);
    r->len = a.n - (end + 4 - a.p);
    r->body = dupn(end + 4, r->len);
    free(a.p);
    return 0;
}
static void drop(reply *r) { free(r->head); free(r->body); }
static long header(reply *r, const char *name)
{
    for (char *s = r->head; s && (s = strstr(s, "\r\n")) != NULL; s += 2)
        if (!strncasecmp(s + 2, name, strlen(name)) && s[2 + strlen(name)] == ':') return atol(s + 3 + strlen(name));
    return 0;
}
static char *unreached(int why)
{
    return why == 1 ? fail("discovery", "no Fennec relay answered on this network")
                    : fail("send", "the relay's answer broke off");
}

/* fp://host/path#part into host and path (the part after # dropped). */
static int split(const char *url, char *host, size_t hn, char *path, size_t pn)
{
    if (strncasecmp(url, "fp://", 5)) return 0;
    const char *s = url + 5; size_t h = strcspn(s, "/?#");
    if (!h || h >= hn) return 0;
    for (size_t i = 0; i < h; i++) host[i] = (char)tolower((unsigned char)s[i]);
    host[h] = 0;
    snprintf(path, pn, "%s%.*s", s[h] == '/' ? "" : "/", (int)strcspn(s + h, "#"), s + h);
    return 1;
}

char *fennec_sync_names(const char *targets, const void *kept, size_t len)
{
    char *old = kept ? dupn(kept, len) : NULL; long before = field(old, "seq"); free(old);
    reply r; int why = ask(targets, "GET", "/names", NULL, NULL, 0, 5000, &r);
    if (why) return unreached(why);
    buf z = { 0 }, b = { 0 };
    putf(&z, "at %ld\n", (long)time(NULL)); put(&z, r.body, r.len);
    if (r.status != 200) { drop(&r); free(z.p); return fail("names", "the relay wouldn't give the names"); }
    putf(&b, "{\"ok\":true,\"seq_before\":%ld,\"seq_after\":%ld,\"zone\":", before, field(z.p, "seq"));
    put64(&b, (unsigned char *)z.p, z.n); puts_(&b, "}");
    drop(&r); free(z.p);
    return take(&b);
}

static int count_known(const char *s, size_t n, void *c)
{
    char *name = dupn(s, n);
    if (is_name(s, n) && lines(zone, is_line, name)) ++*(long *)c;
    free(name); return 0;
}
char *fennec_sync_directory(const char *targets, const void *kept, size_t len)
{
    reply r; int why = ask(targets, "GET", "/directory", NULL, NULL, 0, 5000, &r);
    if (why) return unreached(why);
    if (r.status != 200) { drop(&r); return fail("directory", "the relay wouldn't give the directory"); }
    long listed = 0, usable = 0;
    lines(r.body, count_name, &listed);
    pthread_mutex_lock(&lock); lines(r.body, count_known, &usable); pthread_mutex_unlock(&lock);
    buf b = { 0 };
    putf(&b, "{\"ok\":true,\"listed\":%ld,\"usable\":%ld", listed, usable);
    if (!kept || len != r.len || memcmp(kept, r.body, len)) { puts_(&b, ",\"directory\":"); put64(&b, (unsigned char *)r.body, r.len); }
    puts_(&b, "}");
    drop(&r);
    return take(&b);
}

static char *site_failed(reply *r)
{
    buf b = { 0 };
    putf(&b, "{\"ok\":false,\"step\":\"\",\"status\":%d}", r->status);
    drop(r);
    return take(&b);
}

/* A saved copy: "fennec-copy", the address, signed and saved times, then the page. */
char *fennec_fetch_url(const char *targets, const char *url)
{
    char host[256], path[2048], where[2400];
    if (!split(url, host, sizeof host, path, sizeof path)) return fail("address", "that isn't a fp:// address");
    if (!known(host)) { snprintf(where, sizeof where, "%s isn't a name Fennec knows", host); return fail("name", where); }
    snprintf(where, sizeof where, "/site/%s%s", host, path);
    reply r; int why = ask(targets, "GET", where, NULL, NULL, 0, 10000, &r);
    if (why) return unreached(why);
    if (r.status != 200) return site_failed(&r);
    long signed_at = header(&r, "X-Signed-At");
    buf copy = { 0 }, b = { 0 };
    putf(&copy, "fennec-copy\n%s\n%ld\n%ld\n", url, signed_at, (long)time(NULL)); put(&copy, r.body, r.len);
    puts_(&b, "{\"ok\":true,\"transport\":\"tcp\",\"relay_addr\":"); putj(&b, r.addr, strlen(r.addr));
    putf(&b, ",\"signed_at\":%ld,\"body\":", signed_at); put64(&b, (unsigned char *)r.body, r.len);
    puts_(&b, ",\"saved\":"); put64(&b, (unsigned char *)copy.p, copy.n); puts_(&b, "}");
    free(copy.p); drop(&r);
    return take(&b);
}

/* The store of saved copies: each copy as its length in decimal, a newline, then the copy. */
typedef struct { const char *p, *url, *body; size_t n, url_len; long signed_at, saved_at; } copy_t;
static int next_copy(const char **s, const char *end, copy_t *c)
{
    char *nl; size_t n;
    if (*s >= end || !(nl = memchr(*s, '\n', end - *s)) || (n = strtoul(*s, NULL, 10)) > (size_t)(end - nl - 1)) return 0;
    c->p = *s; c->n = nl + 1 + n - *s; *s = nl + 1 + n;
    const char *u = nl + 1 + 12, *e = nl + 1 + n;   /* past "fennec-copy\n" */
    if (n < 12 || memcmp(nl + 1, "fennec-copy\n", 12)) return 0;
    const char *a = memchr(u, '\n', e - u), *b = a ? memchr(a + 1, '\n', e - a - 1) : NULL, *d = b ? memchr(b + 1, '\n', e - b - 1) : NULL;
    if (!d) return 0;
    c->url = u; c->url_len = a - u; c->signed_at = atol(a + 1); c->saved_at = atol(b + 1); c->body = d + 1;
    return 1;
}

char *fennec_pages_add(const void *store, size_t slen, const void *copy, size_t clen)
{
    buf grown = { 0 }, b = { 0 };
    putf(&grown, "%zu\n", clen); put(&grown, copy, clen);
    const char *s = grown.p, *end = grown.p + grown.n; copy_t mine, c;
    if (!next_copy(&s, end, &mine)) { free(grown.p); return fail("store", "that isn't a saved copy"); }
    char *url = dupn(mine.url, mine.url_len);
    for (s = store; store && next_copy(&s, (const char *)store + slen, &c); )
        if (c.url_len != strlen(url) || memcmp(c.url, url, c.url_len)) put(&grown, c.p, c.n);
    puts_(&b, "{\"ok\":true,\"store\":"); put64(&b, (unsigned char *)grown.p, grown.n); puts_(&b, "}");
    free(url); free(grown.p);
    return take(&b);
}

char *fennec_pages_open_url(const void *store, size_t len, const char *url)
{
    copy_t c;
    for (const char *s = store; store && next_copy(&s, (const char *)store + len, &c); )
        if (c.url_len == strlen(url) && !memcmp(c.url, url, c.url_len))
        {
            buf b = { 0 };
            putf(&b, "{\"ok\":true,\"signed_at\":%ld,\"saved_at\":%ld,\"body\":", c.signed_at, c.saved_at);
            put64(&b, (const unsigned char *)c.body, c.p + c.n - c.body); puts_(&b, "}");
            return take(&b);
        }
    return fail("copy", "no saved copy of that page");
}

/* The file at a fp:// address ending in #sha256=<hex>, written to file only when its hash matches. */
char *fennec_download_url(const char *targets, const char *url, const char *file)
{
    char host[256], path[2048], where[2400], wanted[65] = "", got[65];
    const char *hash = strstr(url, "#sha256=");
    if (!hash || strlen(hash + 8) != 64) return fail("address", "the address carries no SHA-256");
    for (int i = 0; i < 64; i++) wanted[i] = (char)tolower((unsigned char)hash[8 + i]);
    if (!split(url, host, sizeof host, path, sizeof path)) return fail("address", "that isn't a fp:// address");
    if (!known(host)) { snprintf(where, sizeof where, "%s isn't a name Fennec knows", host); return fail("name", where); }
    snprintf(where, sizeof where, "/site/%s%s", host, path);
    reply r; int why = ask(targets, "GET", where, NULL, NULL, 0, 30000, &r);
    if (why) return unreached(why);
    if (r.status != 200) return site_failed(&r);
    unsigned char h[32];
    sha256((unsigned char *)r.body, r.len, h);
    for (int i = 0; i < 32; i++) sprintf(got + 2 * i, "%02x", h[i]);
    if (strcmp(got, wanted)) { drop(&r); return fail("hash", "its SHA-256 doesn't match the one its page gave, so it wasn't kept"); }
    FILE *f = fopen(file, "wb");
    int written = f && fwrite(r.body, 1, r.len, f) == r.len;
    if (f) fclose(f);
    buf b = { 0 };
    if (written) putf(&b, "{\"ok\":true,\"size\":%zu,\"sha256\":\"%s\"}", r.len, got);
    drop(&r);
    return written ? take(&b) : fail("file", "the file couldn't be written");
}

/* Forms and requests go to the test chat, the one site with an endpoint for them, unless the
   action names its site. */
static void site_path(const char *to, char *where, size_t n)
{
    char host[256], path[2048];
    if (split(to, host, sizeof host, path, sizeof path)) snprintf(where, n, "/site/%s%s", host, path);
    else snprintf(where, n, "/site/%s%s%s", CHAT, to[0] == '/' ? "" : "/", to);
}

char *fennec_post_form(const char *targets, const char *action, const char *fields, const char *device)
{
    char where[2400], extra[600];
    site_path(action, where, sizeof where);
    snprintf(extra, sizeof extra, "Content-Type: application/json\r\nX-Device: %.500s\r\n", device);
    reply r; int why = ask(targets, "POST", where, extra, fields, strlen(fields), 10000, &r);
    if (why) return unreached(why);
    if (r.status >= 400) return site_failed(&r);
    buf b = { 0 };
    putf(&b, "{\"ok\":true,\"status\":%d}", r.status);
    drop(&r);
    return take(&b);
}

char *fennec_site_request(const char *targets, const char *method, const char *path, const char *body, int wait_ms)
{
    char where[2400], verb[16], extra[64];
    site_path(path, where, sizeof where);
    snprintf(verb, sizeof verb, "%s", method);
    for (char *v = verb; *v; v++) *v = (char)toupper((unsigned char)*v);
    snprintf(extra, sizeof extra, "X-Wait: %d\r\n", wait_ms);
    reply r; int why = ask(targets, verb, where, extra, body, strlen(body), wait_ms + 5000, &r);
    if (why) return unreached(why);
    buf b = { 0 };
    putf(&b, "{\"ok\":true,\"status\":%d,\"body\":", r.status); putj(&b, r.body, r.len); puts_(&b, "}");
    drop(&r);
    return take(&b);
}


/* ---- the page engine ---------------------------------------------------- */
/* Light PML: the first line is "light-pml 1"; then one item a line: "title T", "h1 T", "h2 T",
   "p T", "link TARGET T", "form get|post ACTION" ... "end" around "field NAME LABEL" and
   "button T", "request METHOD PATH" (the site's answer is shown there), "wake MS" (after an
   answer, ask again so many ms later). Text is drawn with a 5x8 font, one byte a column. */

static const unsigned char font[95][5] = {
    {0x00,0x00,0x00,0x00,0x00},{0x00,0x00,0x5F,0x00,0x00},{0x00,0x07,0x00,0x07,0x00},{0x14,0x7F,0x14,0x7F,0x14},
    {0x24,0x2A,0x7F,0x2A,0x12},{0x23,0x13,0x08,0x64,0x62},{0x36,0x49,0x55,0x22,0x50},{0x00,0x05,0x03,0x00,0x00},
    {0x00,0x1C,0x22,0x41,0x00},{0x00,0x41,0x22,0x1C,0x00},{0x08,0x2A,0x1C,0x2A,0x08},{0x08,0x08,0x3E,0x08,0x08},
    {0x00,0x50,0x30,0x00,0x00},{0x08,0x08,0x08,0x08,0x08},{0x00,0x60,0x60,0x00,0x00},{0x20,0x10,0x08,0x04,0x02},
    {0x3E,0x51,0x49,0x45,0x3E},{0x00,0x42,0x7F,0x40,0x00},{0x42,0x61,0x51,0x49,0x46},{0x21,0x41,0x45,0x4B,0x31},
    {0x18,0x14,0x12,0x7F,0x10},{0x27,0x45,0x45,0x45,0x39},{0x3C,0x4A,0x49,0x49,0x30},{0x01,0x71,0x09,0x05,0x03},
    {0x36,0x49,0x49,0x49,0x36},{0x06,0x49,0x49,0x29,0x1E},{0x00,0x36,0x36,0x00,0x00},{0x00,0x56,0x36,0x00,0x00},
    {0x08,0x14,0x22,0x41,0x00},{0x14,0x14,0x14,0x14,0x14},{0x00,0x41,0x22,0x14,0x08},{0x02,0x01,0x51,0x09,0x06},
    {0x32,0x49,0x79,0x41,0x3E},{0x7E,0x11,0x11,0x11,0x7E},{0x7F,0x49,0x49,0x49,0x36},{0x3E,0x41,0x41,0x41,0x22},
    {0x7F,0x41,0x41,0x22,0x1C},{0x7F,0x49,0x49,0x49,0x41},{0x7F,0x09,0x09,0x09,0x01},{0x3E,0x41,0x49,0x49,0x7A},
    {0x7F,0x08,0x08,0x08,0x7F},{0x00,0x41,0x7F,0x41,0x00},{0x20,0x40,0x41,0x3F,0x01},{0x7F,0x08,0x14,0x22,0x41},
    {0x7F,0x40,0x40,0x40,0x40},{0x7F,0x02,0x0C,0x02,0x7F},{0x7F,0x04,0x08,0x10,0x7F},{0x3E,0x41,0x41,0x41,0x3E},
    {0x7F,0x09,0x09,0x09,0x06},{0x3E,0x41,0x51,0x21,0x5E},{0x7F,0x09,0x19,0x29,0x46},{0x46,0x49,0x49,0x49,0x31},
    {0x01,0x01,0x7F,0x01,0x01},{0x3F,0x40,0x40,0x40,0x3F},{0x1F,0x20,0x40,0x20,0x1F},{0x3F,0x40,0x38,0x40,0x3F},
    {0x63,0x14,0x08,0x14,0x63},{0x07,0x08,0x70,0x08,0x07},{0x61,0x51,0x49,0x45,0x43},{0x00,0x7F,0x41,0x41,0x00},
    {0x02,0x04,0x08,0x10,0x20},{0x00,0x41,0x41,0x7F,0x00},{0x04,0x02,0x01,0x02,0x04},{0x40,0x40,0x40,0x40,0x40},
    {0x00,0x01,0x02,0x04,0x00},{0x20,0x54,0x54,0x54,0x78},{0x7F,0x48,0x44,0x44,0x38},{0x38,0x44,0x44,0x44,0x20},
    {0x38,0x44,0x44,0x48,0x7F},{0x38,0x54,0x54,0x54,0x18},{0x08,0x7E,0x09,0x01,0x02},{0x18,0xA4,0xA4,0xA4,0x7C},
    {0x7F,0x08,0x04,0x04,0x78},{0x00,0x44,0x7D,0x40,0x00},{0x40,0x80,0x84,0x7D,0x00},{0x7F,0x10,0x28,0x44,0x00},
    {0x00,0x41,0x7F,0x40,0x00},{0x7C,0x04,0x18,0x04,0x78},{0x7C,0x08,0x04,0x04,0x78},{0x38,0x44,0x44,0x44,0x38},
    {0xFC,0x24,0x24,0x24,0x18},{0x18,0x24,0x24,0x24,0xFC},{0x7C,0x08,0x04,0x04,0x08},{0x48,0x54,0x54,0x54,0x20},
    {0x04,0x3F,0x44,0x40,0x20},{0x3C,0x40,0x40,0x20,0x7C},{0x1C,0x20,0x40,0x20,0x1C},{0x3C,0x40,0x30,0x40,0x3C},
    {0x44,0x28,0x10,0x28,0x44},{0x1C,0xA0,0xA0,0xA0,0x7C},{0x44,0x64,0x54,0x4C,0x44},{0x00,0x08,0x36,0x41,0x00},
    {0x00,0x00,0x7F,0x00,0x00},{0x00,0x41,0x36,0x08,0x00},{0x08,0x04,0x08,0x10,0x08} };

enum { H1, H2, P, LINK, FIELD, BUTTON, ANSWER };
enum { BG = 0x090910, INK = 0xE8EAED, MUTED = 0x9AA0A6, ACCENT = 0x8AB4F8, EDGE = 0x454A52, MATCH = 0x5C4B16, CURRENT = 0xB8860B };

typedef struct { int kind, form; char *text, *arg; buf value; int x, y, w, h; } block;
typedef struct { char method[8]; char *action; } form_t;
typedef struct { int block, start, len, x, y, px; } line_t;
typedef struct
{
    block *b; int nb; form_t *f; int nf; line_t *l; int nl;
    char *title, *req, *find; int wake_ms, focus, pressed, find_at, find_count;
    uint32_t req_id, w, h; float scale; int scroll, height;
    buf fx; char *fx_out, *sem_out;
} engine;

/* The input FennecInput carries (FennecPage.cs). */
typedef struct
{
    uint32_t kind; float x, y, dy; uint32_t key, mods; int32_t caret_start, caret_end;
    uint64_t time_ms; uint32_t id, status; const char *text; size_t text_len;
} input;

static long long now_ms(void) { struct timespec t; clock_gettime(CLOCK_REALTIME, &t); return t.tv_sec * 1000LL + t.tv_nsec / 1000000; }
static int unit(engine *e) { int p = (int)(e->scale * 2 + 0.5f); return p < 1 ? 1 : p; }
static int size_of(engine *e, int kind) { return kind == H1 ? unit(e) * 2 : kind == H2 ? unit(e) * 3 / 2 : unit(e); }
static int chars(const char *s, int n) { int c = 0; for (int i = 0; i < n; i++) c += (s[i] & 0xC0) != 0x80; return c; }
static int focusable(engine *e, int i) { return i >= 0 && i < e->nb && (e->b[i].kind == LINK || e->b[i].kind == FIELD || e->b[i].kind == BUTTON); }

static buf *fx(engine *e, const char *type) { if (e->fx.n) puts_(&e->fx, ","); putf(&e->fx, "{\"type\":\"%s\"", type); return &e->fx; }
static void redraw(engine *e) { puts_(fx(e, "redraw"), "}"); }

static void add_line(engine *e, int bi, int start, int len, int x, int y, int px)
{
    e->l = realloc(e->l, (e->nl + 1) * sizeof *e->l);
    e->l[e->nl++] = (line_t){ bi, start, len, x, y, px };
}

/* Wraps text at spaces to the columns there are; returns the widest line's width. */
static int wrap(engine *e, int bi, const char *t, int px, int x, int *y, int cols)
{
    int n = (int)strlen(t), widest = 0;
    for (int s = 0; s < n; )
    {
        int end = s, cut = -1, c = 0;
        for (; end < n && t[end] != '\n'; end++)
            if ((t[end] & 0xC0) != 0x80) { if (c == cols) break; c++; if (t[end] == ' ') cut = end; }
        if (end < n && t[end] != '\n' && cut > s) end = cut;
        add_line(e, bi, s, end - s, x, *y, px);
        if (chars(t + s, end - s) * 6 * px > widest) widest = chars(t + s, end - s) * 6 * px;
        *y += 11 * px;
        s = end + (end < n && (t[end] == ' ' || t[end] == '\n'));
    }
    return widest;
}

static void reveal(engine *e, int y, int h)
{
    int m = (int)(24 * e->scale);
    if (y < e->scroll) e->scroll = y - m;
    else if (y + h > e->scroll + (int)e->h) e->scroll = y + h - (int)e->h + m;
    if (e->scroll > e->height - (int)e->h) e->scroll = e->height - (int)e->h;
    if (e->scroll < 0) e->scroll = 0;
}

static void layout(engine *e)
{
    int m = (int)(24 * e->scale), y = m, u = unit(e);
    e->nl = 0;
    for (int i = 0; i < e->nb; i++)
    {
        block *b = &e->b[i];
        int px = size_of(e, b->kind), cols = ((int)e->w - 2 * m) / (6 * px) - 2, pad = 4 * u;
        if (cols < 8) cols = 8;
        if (i && (b->kind == H1 || b->kind == H2)) y += 6 * u;
        b->x = m; b->y = y;
        if (b->kind == BUTTON)
        {
            add_line(e, i, 0, (int)strlen(b->text), m + pad, y + pad + px, px);
            b->w = chars(b->text, (int)strlen(b->text)) * 6 * px + 2 * pad; b->h = 11 * px + 2 * pad;
            y += b->h;
        }
        else
        {
            b->w = wrap(e, i, b->text, px, m, &y, cols);
            b->h = y - b->y;
            if (b->kind == FIELD)   /* the label, then the box the value is typed in */
            {
                b->y = y + u; b->w = (int)e->w - 2 * m > 60 * 6 * u ? 60 * 6 * u : (int)e->w - 2 * m; b->h = 11 * px + 2 * pad;
                y = b->y + b->h;
            }
        }
        y += (b->kind == H1 || b->kind == H2 ? 8 : 6) * u;
    }
    e->height = y + m;
    reveal(e, e->scroll, 0);
}

static char *word(char **s)
{
    char *w = *s, *sp = strchr(w, ' ');
    if (sp) { *sp = 0; *s = sp + 1; } else *s = w + strlen(w);
    return w;
}

static void view(engine *e) { buf *b = fx(e, "view"); puts_(b, ",\"title\":"); putj(b, e->title, strlen(e->title)); puts_(b, "}"); }

static void ask_site(engine *e)
{
    char *rest = e->req, *method = dupn(rest, strcspn(rest, " ")), *path = rest + strcspn(rest, " ");
    buf *b = fx(e, "request");
    putf(b, ",\"id\":%u,\"method\":", ++e->req_id); putj(b, method, strlen(method));
    puts_(b, ",\"path\":"); putj(b, path + (*path == ' '), strlen(path + (*path == ' ')));
    puts_(b, ",\"body\":\"\",\"wait\":5000}");
    free(method);
}

void *fennec_engine_new(const void *page, size_t len, uint32_t theme, float scale)
{
    (void)theme;
    if (len < 12 || memcmp(page, "light-pml 1", 11) || (((char *)page)[11] != '\n' && ((char *)page)[11] != '\r')) return NULL;
    engine *e = calloc(1, sizeof *e);
    e->scale = scale > 0 ? scale : 1; e->focus = e->pressed = -1; e->w = e->h = 1;
    int form = -1;
    char *text = dupn(page, len), *s = text + 11;
    for (char *ln; (ln = strsep(&s, "\n")) != NULL; )
    {
        ln[strcspn(ln, "\r")] = 0;
        char *rest = ln, *kw = word(&rest);
        int kind = !strcmp(kw, "h1") ? H1 : !strcmp(kw, "h2") ? H2 : !strcmp(kw, "p") ? P : !strcmp(kw, "link") ? LINK
                 : !strcmp(kw, "field") ? FIELD : !strcmp(kw, "button") ? BUTTON : -1;
        if (!strcmp(kw, "title")) { free(e->title); e->title = strdup(rest); }
        else if (!strcmp(kw, "form"))
        {
            e->f = realloc(e->f, (e->nf + 1) * sizeof *e->f);
            snprintf(e->f[e->nf].method, sizeof e->f[e->nf].method, "%s", word(&rest));
            e->f[e->nf].action = strdup(rest); form = e->nf++;
        }
        else if (!strcmp(kw, "end")) form = -1;
        else if (!strcmp(kw, "request") && !e->req) { e->req = strdup(rest); kind = ANSWER; rest = "Asking the site..."; }
        else if (!strcmp(kw, "wake")) e->wake_ms = atoi(rest);
        if (kind < 0) continue;
        e->b = realloc(e->b, (e->nb + 1) * sizeof *e->b);
        block *b = &e->b[e->nb++];
        memset(b, 0, sizeof *b);
        b->kind = kind; b->form = form;
        b->arg = strdup(kind == LINK || kind == FIELD ? word(&rest) : "");
        b->text = strdup(rest);
    }
    free(text);
    if (!e->title) e->title = strdup("");
    layout(e);
    view(e); redraw(e);
    if (e->req) ask_site(e);
    return e;
}

void fennec_engine_free(engine *e)
{
    for (int i = 0; i < e->nb; i++) { free(e->b[i].text); free(e->b[i].arg); free(e->b[i].value.p); }
    for (int i = 0; i < e->nf; i++) free(e->f[i].action);
    free(e->b); free(e->f); free(e->l); free(e->title); free(e->req); free(e->find);
    free(e->fx.p); free(e->fx_out); free(e->sem_out); free(e);
}

void fennec_engine_resize(engine *e, uint32_t w, uint32_t h) { e->w = w; e->h = h; layout(e); }

void *fennec_engine_take_effects(engine *e, size_t *len)
{
    free(e->fx_out);
    buf b = { 0 };
    puts_(&b, "["); if (e->fx.n) put(&b, e->fx.p, e->fx.n); puts_(&b, "]");
    e->fx.n = 0;
    e->fx_out = b.p; *len = b.n;
    return b.p;
}

/* ---- drawing ---- */

static void fill(engine *e, uint8_t *p, uint32_t stride, int x, int y, int w, int h, uint32_t rgb)
{
    int x0 = x < 0 ? 0 : x, y0 = y < 0 ? 0 : y, x1 = x + w > (int)e->w ? (int)e->w : x + w, y1 = y + h > (int)e->h ? (int)e->h : y + h;
    for (int j = y0; j < y1; j++)
        for (int i = x0; i < x1; i++) ((uint32_t *)(p + (size_t)j * stride))[i] = 0xFF000000u | rgb;
}
static void frame(engine *e, uint8_t *p, uint32_t stride, int x, int y, int w, int h, int t, uint32_t rgb)
{
    fill(e, p, stride, x, y, w, t, rgb); fill(e, p, stride, x, y + h - t, w, t, rgb);
    fill(e, p, stride, x, y, t, h, rgb); fill(e, p, stride, x + w - t, y, t, h, rgb);
}
static int text(engine *e, uint8_t *p, uint32_t stride, const char *s, int n, int x, int y, int px, uint32_t rgb)
{
    for (int i = 0; i < n; i++)
    {
        unsigned char c = (unsigned char)s[i];
        if ((c & 0xC0) == 0x80) continue;
        if (c < 32 || c > 126) c = '?';
        for (int col = 0; col < 5; col++)
            for (int row = 0; row < 8; row++)
                if (font[c - 32][col] >> row & 1) fill(e, p, stride, x + col * px, y + row * px, px, px, rgb);
        x += 6 * px;
    }
    return x;
}
static int same_text(const char *a, const char *b, int n) { for (int i = 0; i < n; i++) if (tolower((unsigned char)a[i]) != tolower((unsigned char)b[i])) return 0; return 1; }

/* Calls each match of the find text, in page order, with its line and offset; stops when one returns non-zero. */
static int each_match(engine *e, int (*each)(engine *, line_t *, int, int, void *), void *arg)
{
    int k = 0, fn = e->find ? (int)strlen(e->find) : 0;
    for (int i = 0; fn && i < e->nl; i++)
    {
        line_t *l = &e->l[i]; const char *t = e->b[l->block].text + l->start;
        for (int at = 0; at + fn <= l->len; at++)
            if (same_text(t + at, e->find, fn) && ++k && each && each(e, l, at, k, arg)) return k;
    }
    return k;
}

typedef struct { uint8_t *p; uint32_t stride; } canvas;
static int mark(engine *e, line_t *l, int at, int k, void *c)
{
    const char *t = e->b[l->block].text + l->start;
    fill(e, ((canvas *)c)->p, ((canvas *)c)->stride, l->x + chars(t, at) * 6 * l->px, l->y - e->scroll - l->px,
         chars(t + at, (int)strlen(e->find)) * 6 * l->px, 10 * l->px, k == e->find_at ? CURRENT : MATCH);
    return 0;
}

int fennec_engine_draw(engine *e, uint8_t *p, uint32_t w, uint32_t h, uint32_t stride, uint32_t format)
{
    if (format != 1) return -1;   /* only BGRA premultiplied */
    if (w != e->w || h != e->h) { e->w = w; e->h = h; layout(e); }
    fill(e, p, stride, 0, 0, (int)w, (int)h, BG);
    canvas c = { p, stride };
    each_match(e, mark, &c);
    int u = unit(e);
    for (int i = 0; i < e->nb; i++)
    {
        block *b = &e->b[i]; int y = b->y - e->scroll, pad = 4 * u;
        if (b->kind == BUTTON) fill(e, p, stride, b->x, y, b->w, b->h, ACCENT);
        if (b->kind == FIELD)
        {
            frame(e, p, stride, b->x, y, b->w, b->h, u, i == e->focus ? ACCENT : EDGE);
            int room = (b->w - 2 * pad) / (6 * u) - 1, n = (int)b->value.n;
            const char *v = b->value.p ? b->value.p : "";
            while (chars(v, n) > room) { v++; n--; }   /* the end of a long value shows */
            int x = text(e, p, stride, v, n, b->x + pad, y + pad, u, INK);
            if (i == e->focus) fill(e, p, stride, x, y + pad - u, u, 10 * u, ACCENT);
        }
        else if (i == e->focus) frame(e, p, stride, b->x - 2 * u, y - 2 * u, b->w + 4 * u, b->h + 4 * u, u, ACCENT);
    }
    for (int i = 0; i < e->nl; i++)
    {
        line_t *l = &e->l[i]; block *b = &e->b[l->block]; int y = l->y - e->scroll;
        if (y + 11 * l->px < 0 || y > (int)h) continue;
        uint32_t colour = b->kind == LINK ? ACCENT : b->kind == BUTTON ? BG : b->kind == FIELD || b->kind == ANSWER ? MUTED : INK;
        int x = text(e, p, stride, b->text + l->start, l->len, l->x, y, l->px, colour);
        if (b->kind == LINK) fill(e, p, stride, l->x, y + 9 * l->px, x - l->x - l->px, l->px > 1 ? l->px / 2 : 1, ACCENT);
    }
    return 0;
}

/* ---- find ---- */

static int at_match(engine *e, line_t *l, int at, int k, void *arg)
{
    (void)at;
    if (k != e->find_at) return 0;
    reveal(e, l->y, 11 * l->px); *(int *)arg = 1;
    return 1;
}

uint32_t fennec_engine_find(engine *e, const char *t, size_t len, int step, uint32_t *count)
{
    char *f = t && len ? dupn(t, len) : NULL;
    int same = f && e->find && !strcmp(f, e->find), found = 0;
    free(e->find); e->find = f;
    e->find_count = each_match(e, NULL, NULL);
    if (!e->find_count) e->find_at = 0;
    else if (!same || !e->find_at) e->find_at = step < 0 ? e->find_count : 1;
    else e->find_at = (e->find_at - 1 + step % e->find_count + e->find_count) % e->find_count + 1;
    if (e->find_at) each_match(e, at_match, &found);
    *count = (uint32_t)e->find_count;
    return (uint32_t)e->find_at;
}

/* ---- semantics and focus ---- */

void *fennec_engine_semantics(engine *e, size_t *len)
{
    static const char *roles[] = { "heading", "heading", "paragraph", "link", "textfield", "button", "paragraph" };
    buf b = { 0 };
    puts_(&b, "[{\"id\":0,\"role\":\"view\",\"label\":"); putj(&b, e->title, strlen(e->title));
    putf(&b, ",\"bounds\":[0,0,%u,%u]}", e->w, e->h);
    for (int i = 0; i < e->nb; i++)
    {
        block *k = &e->b[i];
        putf(&b, ",{\"id\":%d,\"parent\":0,\"role\":\"%s\",\"label\":", i + 1, roles[k->kind]); putj(&b, k->text, strlen(k->text));
        if (k->kind == H1 || k->kind == H2) putf(&b, ",\"level\":%d", k->kind == H1 ? 1 : 2);
        if (k->kind == FIELD) { puts_(&b, ",\"value\":"); putj(&b, k->value.p ? k->value.p : "", k->value.n); }
        if (k->kind == LINK) { puts_(&b, ",\"value\":"); putj(&b, k->arg, strlen(k->arg)); }
        putf(&b, ",\"bounds\":[%d,%d,%d,%d],\"focusable\":%s,\"focused\":%s}", k->x, k->y - e->scroll, k->w, k->h,
             focusable(e, i) ? "true" : "false", i == e->focus ? "true" : "false");
    }
    puts_(&b, "]");
    free(e->sem_out); e->sem_out = b.p; *len = b.n;
    return b.p;
}

int fennec_engine_focus(engine *e, uint32_t id)
{
    if (!focusable(e, (int)id - 1)) return -1;
    e->focus = (int)id - 1;
    reveal(e, e->b[e->focus].y, e->b[e->focus].h);
    redraw(e);
    return 0;
}

/* ---- input ---- */

static void submit(engine *e, int form)
{
    if (form < 0) return;
    buf *b = fx(e, "submit");
    puts_(b, ",\"method\":"); putj(b, e->f[form].method, strlen(e->f[form].method));
    puts_(b, ",\"action\":"); putj(b, e->f[form].action, strlen(e->f[form].action));
    puts_(b, ",\"fields\":[");
    int first = 1;
    for (int i = 0; i < e->nb; i++)
        if (e->b[i].kind == FIELD && e->b[i].form == form)
        {
            puts_(b, first ? "[" : ",["); first = 0;
            putj(b, e->b[i].arg, strlen(e->b[i].arg)); puts_(b, ","); putj(b, e->b[i].value.p ? e->b[i].value.p : "", e->b[i].value.n); puts_(b, "]");
        }
    puts_(b, "]}");
}

static void activate(engine *e, int i)
{
    block *k = &e->b[i];
    if (k->kind == LINK)
    {
        buf *b = fx(e, "navigate");
        puts_(b, ",\"url\":"); putj(b, k->arg, strlen(k->arg));
        putf(b, ",\"to\":\"%s\"}", k->arg[0] == '/' || !strncasecmp(k->arg, "fp://", 5) ? "fennec" : "web");
    }
    else if (k->kind == BUTTON || k->kind == FIELD) submit(e, k->form);
}

static int hit(engine *e, float x, float y)
{
    for (int i = 0; i < e->nb; i++)
    {
        block *b = &e->b[i];
        if (focusable(e, i) && x >= b->x && x < b->x + b->w && y + e->scroll >= b->y && y + e->scroll < b->y + b->h) return i;
    }
    return -1;
}

static void scroll_by(engine *e, int dy) { int was = e->scroll; e->scroll += dy; reveal(e, e->scroll, 0); if (e->scroll != was) redraw(e); }

static void key(engine *e, uint32_t code, uint32_t mods)
{
    block *f = focusable(e, e->focus) ? &e->b[e->focus] : NULL;
    int u = unit(e), typing = f && f->kind == FIELD;
    switch (code)
    {
    case 1:   /* tab: the next thing that takes focus, shift goes back */
        for (int n = 0, i = e->focus; n < e->nb; n++)
        {
            i = mods & 1 ? (i <= 0 ? e->nb - 1 : i - 1) : (i + 1) % e->nb;
            if (focusable(e, i)) { fennec_engine_focus(e, (uint32_t)i + 1); break; }
        }
        break;
    case 2: if (f) activate(e, e->focus); break;
    case 4: if (f) { e->focus = -1; redraw(e); } break;
    case 5: if (typing && f->value.n) { do f->value.n--; while (f->value.n && (f->value.p[f->value.n] & 0xC0) == 0x80); f->value.p[f->value.n] = 0; redraw(e); } break;
    case 9: scroll_by(e, -20 * u); break;
    case 10: scroll_by(e, 20 * u); break;
    case 11: if (!typing) scroll_by(e, -e->height); break;
    case 12: if (!typing) scroll_by(e, e->height); break;
    case 13: scroll_by(e, -(int)e->h * 9 / 10); break;
    case 14: scroll_by(e, (int)e->h * 9 / 10); break;
    }
}

/* The site's answer to the page's request goes where the request stood. */
static void answered(engine *e, uint32_t status, const char *t, size_t n)
{
    char why[64];
    snprintf(why, sizeof why, status ? "The site answered %u." : "The site didn't answer.", status);
    for (int i = 0; i < e->nb; i++)
        if (e->b[i].kind == ANSWER)
        {
            free(e->b[i].text);
            e->b[i].text = status == 200 ? (n ? dupn(t, n) : strdup("Nothing here yet.")) : strdup(why);
        }
    layout(e);
    view(e); redraw(e);
    putf(fx(e, "log"), ",\"text\":\"request %u answered %u\"}", e->req_id, status);
    if (e->wake_ms > 0) putf(fx(e, "wake"), ",\"at\":%lld}", now_ms() + e->wake_ms);
}

uint32_t fennec_engine_handle(engine *e, const input *in)
{
    switch (in->kind)
    {
    case 1:   /* press */
        e->pressed = hit(e, in->x, in->y);
        if (e->pressed != e->focus) { e->focus = e->pressed; redraw(e); }
        return 1;
    case 3:   /* release on what was pressed; a field only takes the focus */
    {
        int i = hit(e, in->x, in->y), was = e->pressed;
        e->pressed = -1;
        if (i < 0 || i != was || e->b[i].kind == FIELD) return 0;
        activate(e, i);
        return 1;
    }
    case 5: scroll_by(e, (int)in->dy); return 1;
    case 6: key(e, in->key, in->mods); return 1;
    case 7:
        if (!focusable(e, e->focus) || e->b[e->focus].kind != FIELD || !in->text) return 0;
        put(&e->b[e->focus].value, in->text, in->text_len);
        redraw(e);
        return 1;
    case 9: if (e->req) ask_site(e); return 1;   /* wake: ask the site again */
    case 10:
        if (!e->req || in->id != e->req_id) return 0;
        answered(e, in->status, in->text, in->text_len);
        return 1;
    }
    return 0;
}
