/*
 * ralvorix_devices.c - a STAND-IN, not a real driver.
 *
 * This shared library stands in, under Mono on Linux, for three Windows DLLs the upgrader
 * calls through DllImport: setupapi.dll (Windows' device manager: device enumeration),
 * SiUSBXp.dll (the Silicon Labs USBXpress driver) and SLABHIDtoUART.dll (the CP2110
 * HID-to-UART driver). Behind those faces it simulates "Ralvorix" devices (their boot
 * loaders) that answer the upgrader's frames from their own simulated memory, so the
 * upgrader can be run and tested without hardware. Serial-port devices (COMn) are served
 * through a pseudo terminal linked as ./COMn, with an ioctl() interposer (LD_PRELOAD) that
 * emulates the modem lines on it.
 *
 * Build one file and symlink it under the three names, so all share one state:
 *   gcc -shared -fPIC -O2 -Wall -o libSiUSBXp.so stubs/ralvorix_devices.c -lpthread -ldl
 *   ln -sf libSiUSBXp.so libsetupapi.so; ln -sf libSiUSBXp.so libSLABHIDtoUART.so
 * Nothing happens at load time; all state is made on the first call of an exported function.
 *
 * Environment (read once, on first use; RALVORIX_DEVICES again at each enumeration, where
 * devices that it names anew are plugged in):
 *   RALVORIX_DEVICES  LINK,SERIAL,DEVMAGIC,CCBID,APPMAGIC,VERSION[,EEPROM];...
 *                     LINK = USB | HID | COMn, SERIAL decimal, magics hex, CCBID decimal
 *                     (20: 3-byte header, 40: 4-byte), VERSION major.minor,
 *                     EEPROM addr=val/addr=val (hex) initial AVR EEPROM bytes (others 0xFF).
 *   RALVORIX_DROP     N: the N-th write order each device receives is ignored once.
 *   RALVORIX_DUMP     folder: <serial>.mem memory dump on orders 100/101 when memory changed.
 *   RALVORIX_PAGESIZE AVR flash page size in words (default 64).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define MAXDEV       16
#define AVR_EEP      4096
#define PIC_EEP      (1024 + 256)
#define PIC_EE_BASE  0x7F0000u
#define PIC_ROW      96
#define FLASH_LIMIT  (1u << 24)      /* highest AVR word address kept */
#define INBUF        1024
#define OUTMAX       65536

#define DEFAULT_DEVICES "USB,1001,a002,20,a002,1.0,1=14;HID,1002,b011,40,b011,1.0;COM3,1003,b001,20,b001,1.0,1=14"

enum { L_USB, L_HID, L_COM };

/* error codes; the callers only test for 0 */
#define SI_SUCCESS          0x00
#define SI_INVALID_HANDLE   0x01
#define SI_INVALID_PARAM    0x06
#define SI_DEVICE_NOT_FOUND 0xFF
#define HID_OK              0x00
#define HID_NOT_FOUND       0x01
#define HID_INVALID_HANDLE  0x02
#define HID_INVALID_PARAM   0x04

/* Windows last-error values set in errno (Mono reads errno for SetLastError) */
#define ERROR_INVALID_DATA        13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_HANDLE      6
#define ERROR_NO_MORE_ITEMS       259

typedef struct { uint32_t addr; uint16_t len; uint8_t *data; } Row;
typedef struct { Row *v; int n, cap; } RowSet;

typedef struct {
    int link, comno;
    uint32_t serial;
    uint16_t devmagic, appmagic;
    uint8_t ccbid, major, minor, hlen;
    /* AVR */
    uint8_t eep[AVR_EEP];
    uint16_t *flash;
    uint8_t *fwritten;
    uint32_t flashcap, fmin, fmax;     /* fmin..fmax-1: range of written words */
    uint32_t curword;
    /* dsPIC */
    RowSet prog, conf;
    uint8_t piceep[PIC_EEP];
    int dirty;
    unsigned writes;                   /* write orders received, for RALVORIX_DROP */
    /* link */
    uint8_t in[INBUF];
    int inlen;
    uint8_t *out;
    size_t outlen, outcap;
    int open;
    uint32_t baud, rdto, wrto;
    uint8_t databits, parity, stopbits, flow;
    int master, slave;
} Dev;

static Dev devs[MAXDEV];
static int ndev;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv;
static uint8_t crctab[256];
static const char *dumpdir;
static unsigned dropn;
static uint32_t pagesize = 64;
static uint32_t si_rdto, si_wrto;
static char *devspec;                     /* RALVORIX_DEVICES as last read */

/* pty table read lock-free by the ioctl interposer */
static struct { dev_t rdev; int modem; } ptys[MAXDEV];
static int npty;

/* ------------------------------------------------------------------ setup */

static unsigned long num(const char *s, int base, int *ok)
{
    char *e;
    unsigned long v;
    while (*s == ' ') s++;
    errno = 0;
    v = strtoul(s, &e, base);
    if (e == s || errno) *ok = 0;
    return v;
}

static void parse_device(char *spec)
{
    char *f[8], *save = NULL, *t;
    int n = 0, ok = 1;
    Dev *d;

    for (t = strtok_r(spec, ",", &save); t && n < 8; t = strtok_r(NULL, ",", &save)) f[n++] = t;
    if (n < 6 || ndev >= MAXDEV) {
        if (n > 0) fprintf(stderr, "ralvorix stand-in: device entry ignored\n");
        return;
    }
    d = &devs[ndev];
    memset(d, 0, sizeof *d);
    if (!strcasecmp(f[0], "USB")) d->link = L_USB;
    else if (!strcasecmp(f[0], "HID")) d->link = L_HID;
    else if (!strncasecmp(f[0], "COM", 3)) { d->link = L_COM; d->comno = (int)num(f[0] + 3, 10, &ok); }
    else ok = 0;
    d->serial = (uint32_t)num(f[1], 10, &ok);
    d->devmagic = (uint16_t)num(f[2], 16, &ok);
    d->ccbid = (uint8_t)num(f[3], 10, &ok);
    d->appmagic = (uint16_t)num(f[4], 16, &ok);
    d->major = (uint8_t)num(f[5], 10, &ok);
    t = strchr(f[5], '.');
    d->minor = t ? (uint8_t)num(t + 1, 10, &ok) : 0;
    if (!ok) {
        fprintf(stderr, "ralvorix stand-in: bad device entry ignored\n");
        return;
    }
    d->hlen = d->ccbid == 40 ? 4 : 3;
    memset(d->eep, 0xFF, sizeof d->eep);
    memset(d->piceep, 0xFF, sizeof d->piceep);
    if (n > 6) {
        char *s2 = NULL, *p;
        for (p = strtok_r(f[6], "/", &s2); p; p = strtok_r(NULL, "/", &s2)) {
            char *eq = strchr(p, '=');
            int ok2 = 1;
            unsigned long a, v;
            if (!eq) continue;
            a = num(p, 16, &ok2);
            v = num(eq + 1, 16, &ok2);
            if (ok2 && a < AVR_EEP) d->eep[a] = (uint8_t)v;
        }
    }
    d->baud = 115200; d->databits = 3; d->rdto = 1000; d->wrto = 1000;
    d->master = d->slave = -1;
    ndev++;
}

static void do_init(void)
{
    pthread_condattr_t ca;
    const char *s;
    char *copy, *save = NULL, *t;
    int i, b;

    for (i = 0; i < 256; i++) {
        int v = i;
        for (b = 0; b < 8; b++) v = (v & 0x80) ? ((v << 1) ^ 0x107) : (v << 1);
        crctab[i] = (uint8_t)v;
    }
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&cv, &ca);
    pthread_condattr_destroy(&ca);

    s = getenv("RALVORIX_DUMP");
    if (s && *s) dumpdir = strdup(s);
    s = getenv("RALVORIX_DROP");
    if (s && *s) dropn = (unsigned)strtoul(s, NULL, 10);
    s = getenv("RALVORIX_PAGESIZE");
    if (s && *s && strtoul(s, NULL, 10) > 0) pagesize = (uint32_t)strtoul(s, NULL, 10);
    s = getenv("RALVORIX_DEVICES");
    devspec = strdup(s ? s : DEFAULT_DEVICES);
    copy = strdup(devspec);
    for (t = strtok_r(copy, ";", &save); t; t = strtok_r(NULL, ";", &save)) parse_device(t);
    free(copy);
}

/* devices that a changed RALVORIX_DEVICES names anew are plugged in; the others keep their memory */
static void plug_in(const char *spec)
{
    char *copy = strdup(spec), *save = NULL, *t;
    int i, old;
    for (t = strtok_r(copy, ";", &save); t; t = strtok_r(NULL, ";", &save)) {
        old = ndev;
        parse_device(t);
        for (i = 0; i < old && ndev > old; i++)
            if (devs[i].link == devs[old].link && devs[i].serial == devs[old].serial) ndev = old;
    }
    free(copy);
    free(devspec);
    devspec = strdup(spec);
}

static void init(void) { pthread_once(&once, do_init); }

/* ------------------------------------------------------------------ frames */

static uint8_t crc8(const uint8_t *b, int len)
{
    uint8_t s = 0;
    int i;
    for (i = 0; i < len; i++) s = crctab[s ^ (i == 1 ? 0x14 : b[i])];
    return s;
}

static uint16_t gw(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }
static uint32_t gl(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static void pw(uint8_t *p, uint32_t v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }
static void pl(uint8_t *p, uint32_t v) { pw(p, v); pw(p + 2, v >> 16); }

static void out_append(Dev *d, const uint8_t *b, size_t n)
{
    if (d->outlen + n > OUTMAX) return;
    if (d->outlen + n > d->outcap) {
        size_t nc = d->outcap ? d->outcap * 2 : 1024;
        uint8_t *p;
        while (nc < d->outlen + n) nc *= 2;
        p = realloc(d->out, nc);
        if (!p) return;
        d->out = p; d->outcap = nc;
    }
    memcpy(d->out + d->outlen, b, n);
    d->outlen += n;
    pthread_cond_broadcast(&cv);
}

static size_t out_take(Dev *d, uint8_t *b, size_t n)
{
    if (n > d->outlen) n = d->outlen;
    memcpy(b, d->out, n);
    memmove(d->out, d->out + n, d->outlen - n);
    d->outlen -= n;
    return n;
}

static void send_frame(Dev *d, uint8_t *b, int len)
{
    b[0] = (uint8_t)len;
    b[1] = crc8(b, len);
    out_append(d, b, (size_t)len);
}

static void ack(Dev *d, uint8_t id)
{
    uint8_t b[4] = { 0, 0, (uint8_t)(id | 0x80), 0 };
    send_frame(d, b, d->hlen);
}

/* ------------------------------------------------------------------ memory */

static void flash_write(Dev *d, uint32_t w, uint16_t v)
{
    if (w >= FLASH_LIMIT) return;
    if (w >= d->flashcap) {
        uint32_t nc = d->flashcap ? d->flashcap : 65536;
        uint16_t *f;
        uint8_t *m;
        while (nc <= w) nc *= 2;
        f = realloc(d->flash, nc * sizeof *f);
        if (!f) return;
        d->flash = f;
        m = realloc(d->fwritten, nc);
        if (!m) return;
        memset(m + d->flashcap, 0, nc - d->flashcap);
        d->fwritten = m;
        d->flashcap = nc;
    }
    if (d->fmin == d->fmax) { d->fmin = w; d->fmax = w + 1; }
    if (w < d->fmin) d->fmin = w;
    if (w >= d->fmax) d->fmax = w + 1;
    d->flash[w] = v;
    d->fwritten[w] = 1;
    d->dirty = 1;
}

static uint16_t flash_read(Dev *d, uint32_t w)
{
    return (w < d->flashcap && d->fwritten[w]) ? d->flash[w] : 0xFFFF;
}

static Row *row_find(RowSet *s, uint32_t addr)
{
    int i;
    for (i = 0; i < s->n; i++) if (s->v[i].addr == addr) return &s->v[i];
    return NULL;
}

static void row_store(Dev *d, RowSet *s, uint32_t addr, const uint8_t *b, int len, int minlen)
{
    Row *r = row_find(s, addr);
    int size = len > minlen ? len : minlen, i;
    uint8_t *p = malloc(size > 0 ? size : 1);

    if (!p) return;
    memset(p, 0xFF, size);
    memcpy(p, b, len);
    if (!r) {
        if (s->n == s->cap) {
            int nc = s->cap ? s->cap * 2 : 64;
            Row *v = realloc(s->v, nc * sizeof *v);
            if (!v) { free(p); return; }
            s->v = v; s->cap = nc;
        }
        for (i = s->n; i > 0 && s->v[i - 1].addr > addr; i--) s->v[i] = s->v[i - 1];
        r = &s->v[i];
        s->n++;
        r->addr = addr;
    } else
        free(r->data);
    r->data = p;
    r->len = (uint16_t)size;
    d->dirty = 1;
}

static void rows_clear(RowSet *s)
{
    int i;
    for (i = 0; i < s->n; i++) free(s->v[i].data);
    s->n = 0;
}

/* application magic and version from the header in written flash, else the configured ones */
static void app_header(Dev *d, uint16_t *magic, uint16_t *ver)
{
    static const uint32_t rows[2] = { 0x3FC0, 0x7FC0 };
    uint32_t w;
    int k;

    for (w = d->fmin; w + 1 < d->fmax; w++)
        if (d->fwritten[w] && d->flash[w] == 0x4252 && d->fwritten[w + 1] && d->flash[w + 1] == 0x0046) {
            *magic = flash_read(d, w + 2);
            *ver = flash_read(d, w + 3);
            return;
        }
    for (k = 0; k < 2; k++) {
        Row *r = row_find(&d->prog, rows[k]);
        if (r && r->len >= 12 && gw(r->data) == 0x4252 && gw(r->data + 3) == 0x0046) {
            *magic = gw(r->data + 6);
            *ver = gw(r->data + 9);
            return;
        }
    }
    *magic = d->appmagic;
    *ver = (uint16_t)(d->major << 8 | d->minor);
}

static void dump_rows(FILE *f, char tag, RowSet *s)
{
    int i, j;
    for (i = 0; i < s->n; i++) {
        fprintf(f, "%c %06X", tag, s->v[i].addr);
        for (j = 0; j < s->v[i].len; j++) fprintf(f, " %02X", s->v[i].data[j]);
        fputc('\n', f);
    }
}

static void dump(Dev *d)
{
    char path[4096], tmp[4200];
    FILE *f;
    uint32_t w;
    int i;

    if (!dumpdir || !d->dirty) return;
    snprintf(path, sizeof path, "%s/%u.mem", dumpdir, d->serial);
    snprintf(tmp, sizeof tmp, "%s.tmp%d", path, (int)getpid());
    f = fopen(tmp, "w");
    if (!f) { fprintf(stderr, "ralvorix stand-in: cannot write %s\n", tmp); return; }
    for (w = d->fmin; w < d->fmax; w++)
        if (d->fwritten[w]) fprintf(f, "F %06X %04X\n", w, d->flash[w]);
    for (i = 0; i < AVR_EEP; i++) fprintf(f, "E %04X %02X\n", i, d->eep[i]);
    dump_rows(f, 'P', &d->prog);
    for (i = 0; i < 1024; i++) fprintf(f, "D %04X %02X\n", i, d->piceep[i]);
    dump_rows(f, 'C', &d->conf);
    if (fclose(f) == 0 && rename(tmp, path) == 0) d->dirty = 0;
    else unlink(tmp);
}

/* ------------------------------------------------------------------ the device */

static void handle_frame(Dev *d, const uint8_t *f, int len)
{
    uint8_t id = f[2], r[256];
    const uint8_t *p = f + d->hlen;       /* payload */
    int plen = len - d->hlen, i, n;

    switch (id) {
    case 102: case 103: case 104: case 106: case 0x70: case 0x71: case 0x72: case 0x76:
        if (++d->writes == dropn) return;   /* RALVORIX_DROP: lost once */
        break;
    }
    switch (id) {
    case 100:
        dump(d);
        break;
    case 101: {
        uint16_t magic, ver;
        dump(d);
        app_header(d, &magic, &ver);
        memset(r, 0, 17);
        r[2] = 101 | 0x80;
        pl(r + 3, d->serial);
        r[8] = d->ccbid;
        pw(r + 9, d->devmagic);
        pw(r + 13, magic);
        r[15] = (uint8_t)ver;
        r[16] = (uint8_t)(ver >> 8);
        send_frame(d, r, 17);
        break;
    }
    case 102:
        if (plen < 2) return;
        d->curword = gw(p) * pagesize;
        ack(d, id);
        break;
    case 103:
        if (plen < 16) return;
        for (i = 0; i < 8; i++) flash_write(d, d->curword + i, gw(p + 2 * i));
        d->curword += 8;
        ack(d, id);
        break;
    case 104: case 0x73: case 0x75:
        ack(d, id);
        break;
    case 106: {
        uint32_t a;
        if (plen < 4) return;
        a = gw(p);
        n = gw(p + 2);
        if (n > plen - 4) n = plen - 4;
        for (i = 0; i < n; i++) if (a + i < AVR_EEP) d->eep[a + i] = p[4 + i];
        d->dirty = 1;
        ack(d, id);
        break;
    }
    case 107: {
        uint32_t a;
        if (plen < 4) return;
        a = gw(p);
        n = gw(p + 2);
        if (n > 255 - 7) n = 255 - 7;
        r[2] = 107 | 0x80;
        pw(r + 3, a);
        pw(r + 5, (uint32_t)n);
        for (i = 0; i < n; i++) r[7 + i] = a + i < AVR_EEP ? d->eep[a + i] : 0xFF;
        send_frame(d, r, 7 + n);
        break;
    }
    case 0x70: case 0x71: case 0x72: {
        uint32_t a;
        uint16_t type;
        if (plen < 8) return;
        a = gl(p);
        type = gw(p + 4);
        n = gw(p + 6);
        if (n > plen - 8) n = plen - 8;
        if (type == 0) row_store(d, &d->prog, a, p + 8, n, PIC_ROW);
        else if (type == 1) {
            for (i = 0; i < n; i++)
                if (a >= PIC_EE_BASE && a - PIC_EE_BASE + i < PIC_EEP) d->piceep[a - PIC_EE_BASE + i] = p[8 + i];
            d->dirty = 1;
        } else if (type == 2) row_store(d, &d->conf, a, p + 8, n, 0);
        ack(d, id);
        break;
    }
    case 0x74: {
        uint32_t a, idx;
        int h = d->hlen;
        if (plen < 8) return;
        a = gl(p);
        n = gw(p + 6);
        if (n > 255 - (h + 8)) n = 255 - (h + 8);
        memset(r, 0, h);
        r[2] = 0x74 | 0x80;
        pl(r + h, a);
        pw(r + h + 4, gw(p + 4));
        pw(r + h + 6, (uint32_t)n);
        idx = a - PIC_EE_BASE;
        for (i = 0; i < n; i++)
            r[h + 8 + i] = (a >= PIC_EE_BASE && idx + i < PIC_EEP) ? d->piceep[idx + i] : 0xFF;
        send_frame(d, r, h + 8 + n);
        break;
    }
    case 0x76:
        rows_clear(&d->prog);
        d->dirty = 1;
        ack(d, id);
        break;
    default:                              /* 0 (start boot loader) and unknown ids: silent */
        break;
    }
}

/* bytes from the host into the device; answers go to d->out. Caller holds mu. */
static void feed(Dev *d, const uint8_t *b, size_t n)
{
    while (n > 0) {
        size_t k = INBUF - (size_t)d->inlen;
        if (k == 0) {                     /* full without a frame: drop a byte */
            memmove(d->in, d->in + 1, --d->inlen);
            continue;
        }
        if (k > n) k = n;
        memcpy(d->in + d->inlen, b, k);
        d->inlen += (int)k;
        b += k; n -= k;
        while (d->inlen > 0) {
            int len = d->in[0];
            if (len >= 3 && d->inlen < len) {
                /* incomplete: wait for the rest, unless a whole valid frame follows later
                   (then the leading bytes were noise) */
                int j;
                for (j = 1; j + 3 <= d->inlen; j++)
                    if (d->in[j] >= 3 && j + d->in[j] <= d->inlen && crc8(d->in + j, d->in[j]) == d->in[j + 1])
                        break;
                if (j + 3 > d->inlen) break;
                memmove(d->in, d->in + j, d->inlen - j);
                d->inlen -= j;
                continue;
            }
            if (len >= 3 && crc8(d->in, len) == d->in[1]) {
                handle_frame(d, d->in, len);
            } else
                len = 1;                  /* resync: drop the leading byte */
            memmove(d->in, d->in + len, d->inlen - len);
            d->inlen -= len;
        }
    }
}

/* ------------------------------------------------------------------ lookup helpers */

static Dev *nth(int link, uint32_t idx)
{
    int i;
    for (i = 0; i < ndev; i++)
        if (devs[i].link == link && idx-- == 0) return &devs[i];
    return NULL;
}

static int count(int link)
{
    int i, n = 0;
    for (i = 0; i < ndev; i++) n += devs[i].link == link;
    return n;
}

static Dev *handle_dev(void *h, int link)
{
    int i;
    for (i = 0; i < ndev; i++)
        if (h == (void *)&devs[i] && devs[i].link == link && devs[i].open) return &devs[i];
    return NULL;
}

/* ------------------------------------------------------------------ COM ports (pty) */

static void *com_thread(void *arg)
{
    Dev *d = arg;
    uint8_t buf[512], ob[1024];
    ssize_t r;
    size_t n, off;

    for (;;) {
        r = read(d->master, buf, sizeof buf);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) break;
        pthread_mutex_lock(&mu);
        feed(d, buf, (size_t)r);
        for (;;) {
            n = out_take(d, ob, sizeof ob);
            if (n == 0) break;
            pthread_mutex_unlock(&mu);
            for (off = 0; off < n;) {
                r = write(d->master, ob + off, n - off);
                if (r < 0 && errno == EINTR) continue;
                if (r <= 0) break;
                off += (size_t)r;
            }
            pthread_mutex_lock(&mu);
        }
        pthread_mutex_unlock(&mu);
    }
    return NULL;
}

static void make_pty(Dev *d)
{
    char sname[128], link[32];
    struct termios t;
    struct stat st;
    pthread_t th;
    int m, s;

    m = posix_openpt(O_RDWR | O_NOCTTY);
    if (m < 0 || grantpt(m) || unlockpt(m) || ptsname_r(m, sname, sizeof sname)) goto fail;
    s = open(sname, O_RDWR | O_NOCTTY | O_CLOEXEC);
    if (s < 0) goto fail;
    fcntl(m, F_SETFD, FD_CLOEXEC);
    if (tcgetattr(s, &t) == 0) {
        cfmakeraw(&t);
        tcsetattr(s, TCSANOW, &t);
    }
    fstat(s, &st);
    d->master = m;
    d->slave = s;
    ptys[npty].rdev = st.st_rdev;
    ptys[npty].modem = TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
    __atomic_store_n(&npty, npty + 1, __ATOMIC_RELEASE);
    snprintf(link, sizeof link, "COM%d", d->comno);
    unlink(link);
    if (symlink(sname, link)) fprintf(stderr, "ralvorix stand-in: symlink %s: %s\n", link, strerror(errno));
    if (pthread_create(&th, NULL, com_thread, d) == 0) pthread_detach(th);
    return;
fail:
    fprintf(stderr, "ralvorix stand-in: no pty for COM%d: %s\n", d->comno, strerror(errno));
    if (m >= 0) close(m);
}

EXPORT int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int n, i;

    va_start(ap, req);
    arg = va_arg(ap, void *);
    va_end(ap);

    n = __atomic_load_n(&npty, __ATOMIC_ACQUIRE);
    if (n > 0 && (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        struct stat st;
        if (fstat(fd, &st) == 0 && S_ISCHR(st.st_mode))
            for (i = 0; i < n; i++)
                if (ptys[i].rdev == st.st_rdev) {
                    int *v = arg;
                    if (!v) { errno = EFAULT; return -1; }
                    switch (req) {
                    case TIOCMGET: *v = __atomic_load_n(&ptys[i].modem, __ATOMIC_SEQ_CST); break;
                    case TIOCMSET: __atomic_store_n(&ptys[i].modem, *v, __ATOMIC_SEQ_CST); break;
                    case TIOCMBIS: __atomic_fetch_or(&ptys[i].modem, *v, __ATOMIC_SEQ_CST); break;
                    default: __atomic_fetch_and(&ptys[i].modem, ~*v, __ATOMIC_SEQ_CST); break;
                    }
                    return 0;
                }
    }
    if (!real) {
        void *f = dlsym(RTLD_NEXT, "ioctl");
        __atomic_store_n((void **)&real, f, __ATOMIC_RELEASE);
    }
    if (real) return real(fd, req, arg);
    return (int)syscall(SYS_ioctl, fd, req, arg);
}

/* ------------------------------------------------------------------ setupapi.dll */

typedef struct {
    uint32_t cbSize;
    uint8_t ClassGuid[16];
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

static char devinfo_set;                  /* its address is the one handle */

static const char *class_name(Dev *d) { return d->link == L_USB ? "USB" : d->link == L_HID ? "HIDClass" : "Ports"; }
static const char *class_guid(Dev *d)
{
    return d->link == L_USB ? "{36FC9E60-C465-11CF-8056-444553540000}"
         : d->link == L_HID ? "{745A17A0-74D3-11D0-B6FE-00A0C90F57DA}"
         : "{4D36E978-E325-11CE-BFC1-08002BE10318}";
}

static void guid_bytes(const char *s, uint8_t g[16])
{
    /* {DDDDDDDD-WWWW-WWWW-BBBB-BBBBBBBBBBBB}: Data1..3 little-endian, Data4 as written */
    static const int pos[16] = { 7, 5, 3, 1, 12, 10, 17, 15, 20, 22, 25, 27, 29, 31, 33, 35 };
    int i;
    for (i = 0; i < 16; i++) {
        char h[3] = { s[pos[i]], s[pos[i] + 1], 0 };
        g[i] = (uint8_t)strtoul(h, NULL, 16);
    }
}

static void instance_id(Dev *d, char *b, size_t n)
{
    snprintf(b, n, "%s\\VID_10C4&PID_%s\\%u", d->link == L_HID ? "HID" : "USB",
             d->link == L_USB ? "EA61" : d->link == L_HID ? "EA80" : "EA60", d->serial);
}

static Dev *info_dev(void *h, SP_DEVINFO_DATA *di)
{
    if (h != &devinfo_set || !di || di->DevInst < 1 || di->DevInst > (uint32_t)ndev) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    return &devs[di->DevInst - 1];
}

EXPORT void *SetupDiGetClassDevsW(void *guid, const uint16_t *enumerator, void *hwnd, uint32_t flags)
{
    int i;
    (void)guid; (void)enumerator; (void)hwnd; (void)flags;
    init();
    pthread_mutex_lock(&mu);
    if (getenv("RALVORIX_DEVICES") && strcmp(getenv("RALVORIX_DEVICES"), devspec)) plug_in(getenv("RALVORIX_DEVICES"));
    for (i = 0; i < ndev; i++) if (devs[i].link == L_COM && devs[i].master < 0) make_pty(&devs[i]);
    pthread_mutex_unlock(&mu);
    return &devinfo_set;
}

EXPORT int SetupDiEnumDeviceInfo(void *h, uint32_t index, SP_DEVINFO_DATA *di)
{
    init();
    if (h != &devinfo_set || !di) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (index >= (uint32_t)ndev) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    guid_bytes(class_guid(&devs[index]), di->ClassGuid);
    di->DevInst = index + 1;
    di->Reserved = 0;
    return 1;
}

EXPORT int SetupDiGetDeviceRegistryPropertyW(void *h, SP_DEVINFO_DATA *di, uint32_t prop, uint32_t *regType,
                                             uint8_t *buf, uint32_t bufSize, uint32_t *required)
{
    char s[256];
    Dev *d;
    uint32_t need, i;

    init();
    if (!(d = info_dev(h, di))) return 0;
    s[0] = 0;
    switch (prop) {
    case 0x00:
        snprintf(s, sizeof s, "%s", d->link == L_USB ? "Ralvorix USB Device" : d->link == L_HID
                 ? "USB Input Device" : "Silicon Labs CP210x USB to UART Bridge");
        break;
    case 0x07: snprintf(s, sizeof s, "%s", class_name(d)); break;
    case 0x08: snprintf(s, sizeof s, "%s", class_guid(d)); break;
    case 0x0B: snprintf(s, sizeof s, "Silicon Labs"); break;
    case 0x0C:
        if (d->link == L_USB) snprintf(s, sizeof s, "Ralvorix USB Device");
        else if (d->link == L_COM) snprintf(s, sizeof s, "Silicon Labs CP210x USB to UART Bridge (COM%d)", d->comno);
        break;
    case 0x0D:
        if (d->link == L_USB) snprintf(s, sizeof s, "Port_#%04d.Hub_#0001", (int)(d - devs) + 1);
        break;
    }
    if (!s[0]) { errno = ERROR_INVALID_DATA; return 0; }
    need = (uint32_t)(strlen(s) + 1) * 2;
    if (required) *required = need;
    if (regType) *regType = 1;
    if (!buf || bufSize < need) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    for (i = 0; i < need / 2; i++) { buf[2 * i] = (uint8_t)s[i]; buf[2 * i + 1] = 0; }
    return 1;
}

EXPORT int SetupDiGetDeviceInstanceIdW(void *h, SP_DEVINFO_DATA *di, uint16_t *buf, int32_t size, int32_t *required)
{
    char s[128];
    Dev *d;
    int32_t need, i;

    init();
    if (!(d = info_dev(h, di))) return 0;
    instance_id(d, s, sizeof s);
    need = (int32_t)strlen(s) + 1;
    if (required) *required = need;
    if (!buf || size < need) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    for (i = 0; i < need; i++) buf[i] = (uint8_t)s[i];
    return 1;
}

EXPORT int SetupDiDestroyDeviceInfoList(void *h)
{
    init();
    return 1;
}

/* ------------------------------------------------------------------ SiUSBXp.dll */

/* lock the state and find an open device by handle; release with done() */
static Dev *lock_dev(void *h, int link)
{
    init();
    pthread_mutex_lock(&mu);
    return handle_dev(h, link);
}

static int done(Dev *d, int err)
{
    pthread_mutex_unlock(&mu);
    return d ? 0 : err;
}

static Dev *open_nth(int link, uint32_t idx, void **handle)
{
    Dev *d;
    pthread_mutex_lock(&mu);
    if ((d = nth(link, idx))) { d->open = 1; d->inlen = 0; d->outlen = 0; *handle = d; }
    pthread_mutex_unlock(&mu);
    return d;
}

EXPORT int SI_GetNumDevices(uint32_t *n)
{
    init();
    if (!n) return SI_INVALID_PARAM;
    *n = (uint32_t)count(L_USB);
    return SI_SUCCESS;
}

EXPORT int SI_GetProductString(uint32_t idx, char *buf, uint32_t opt)
{
    Dev *d;
    init();
    if (!(d = nth(L_USB, idx))) return SI_DEVICE_NOT_FOUND;
    if (!buf || opt > 1) return SI_INVALID_PARAM;
    if (opt == 0) snprintf(buf, 256, "%u", d->serial);
    else snprintf(buf, 256, "Ralvorix USB Device");
    return SI_SUCCESS;
}

EXPORT int SI_Open(uint32_t idx, void **handle)
{
    init();
    if (!handle) return SI_INVALID_PARAM;
    return open_nth(L_USB, idx, handle) ? SI_SUCCESS : SI_DEVICE_NOT_FOUND;
}

EXPORT int SI_Close(void *h)
{
    Dev *d = lock_dev(h, L_USB);
    if (d) { d->open = 0; pthread_cond_broadcast(&cv); }
    return done(d, SI_INVALID_HANDLE);
}

EXPORT int SI_SetFlowControl(void *h, uint8_t cts, uint8_t rts, uint8_t dtr, uint8_t dsr, uint8_t dcd, uint8_t xon)
{
    return done(lock_dev(h, L_USB), SI_INVALID_HANDLE);
}

EXPORT int SI_SetBaudRate(void *h, uint32_t baud)
{
    return done(lock_dev(h, L_USB), SI_INVALID_HANDLE);
}

EXPORT int SI_GetModemStatus(void *h, uint8_t *status)
{
    Dev *d = lock_dev(h, L_USB);
    if (d && status) *status = 0x30;      /* CTS and DSR held */
    return done(d, SI_INVALID_HANDLE);
}

EXPORT int SI_CheckRXQueue(void *h, uint32_t *numBytes, uint32_t *status)
{
    Dev *d = lock_dev(h, L_USB);
    uint32_t n = d ? (uint32_t)d->outlen : 0;
    int rc = done(d, SI_INVALID_HANDLE);
    if (numBytes) *numBytes = n;
    if (status) *status = n ? 2 : 0;      /* SI_RX_READY */
    if (n == 0) usleep(1000);             /* keep the caller's polling loop from spinning */
    return rc;
}

EXPORT int SI_FlushBuffers(void *h, uint8_t tx, uint8_t rx)
{
    Dev *d = lock_dev(h, L_USB);          /* writes are synchronous: no tx bytes are pending */
    if (d && rx) d->outlen = 0;
    return done(d, SI_INVALID_HANDLE);
}

EXPORT int SI_SetTimeouts(uint32_t rd, uint32_t wr)
{
    init();
    pthread_mutex_lock(&mu);
    si_rdto = rd; si_wrto = wr;
    pthread_mutex_unlock(&mu);
    return SI_SUCCESS;
}

EXPORT int SI_GetTimeouts(uint32_t *rd, uint32_t *wr)
{
    init();
    pthread_mutex_lock(&mu);
    if (rd) *rd = si_rdto;
    if (wr) *wr = si_wrto;
    pthread_mutex_unlock(&mu);
    return SI_SUCCESS;
}

EXPORT int SI_Read(void *h, uint8_t *buf, uint32_t n, uint32_t *nread, int overlapped)
{
    Dev *d = lock_dev(h, L_USB);
    size_t k = (d && buf) ? out_take(d, buf, n) : 0;
    if (nread) *nread = (uint32_t)k;
    return done(d, SI_INVALID_HANDLE);
}

EXPORT int SI_Write(void *h, uint8_t *buf, uint32_t n, uint32_t *written, int overlapped)
{
    Dev *d = lock_dev(h, L_USB);
    if (d && buf) feed(d, buf, n);
    if (written) *written = d ? n : 0;
    return done(d, SI_INVALID_HANDLE);
}

/* ------------------------------------------------------------------ SLABHIDtoUART.dll */

static int hid_pid_ok(uint16_t vid, uint16_t pid) { return vid == 0x10C4 && pid == 0xEA80; }

EXPORT int HidUart_GetLibraryVersion(uint8_t *major, uint8_t *minor, int32_t *release)
{
    init();
    if (major) *major = 1;
    if (minor) *minor = 0;
    if (release) *release = 0;
    return HID_OK;
}

EXPORT int HidUart_GetNumDevices(uint32_t *n, uint16_t vid, uint16_t pid)
{
    init();
    if (!n) return HID_INVALID_PARAM;
    *n = hid_pid_ok(vid, pid) ? (uint32_t)count(L_HID) : 0;
    return HID_OK;
}

EXPORT int HidUart_GetString(uint32_t idx, uint16_t vid, uint16_t pid, char *buf, uint32_t opt)
{
    Dev *d;
    init();
    if (!hid_pid_ok(vid, pid) || !(d = nth(L_HID, idx))) return HID_NOT_FOUND;
    if (!buf) return HID_INVALID_PARAM;
    switch (opt) {
    case 3: snprintf(buf, 256, "\\\\?\\hid#vid_10c4&pid_ea80#%u", d->serial); break;
    case 4: snprintf(buf, 256, "%u", d->serial); break;
    case 5: snprintf(buf, 256, "Silicon Labs"); break;
    case 6: snprintf(buf, 256, "CP2110 HID USB-to-UART Bridge"); break;
    default: return HID_INVALID_PARAM;
    }
    return HID_OK;
}

EXPORT int HidUart_Open(void **dev, uint32_t idx, uint16_t vid, uint16_t pid)
{
    init();
    if (!dev) return HID_INVALID_PARAM;
    return hid_pid_ok(vid, pid) && open_nth(L_HID, idx, dev) ? HID_OK : HID_NOT_FOUND;
}

EXPORT int HidUart_Close(void *h)
{
    Dev *d = lock_dev(h, L_HID);
    if (d) { d->open = 0; pthread_cond_broadcast(&cv); }
    return done(d, HID_INVALID_HANDLE);
}

EXPORT int HidUart_GetUartConfig(void *h, uint32_t *baud, uint8_t *dataBits, uint8_t *parity,
                                 uint8_t *stopBits, uint8_t *flow)
{
    Dev *d = lock_dev(h, L_HID);
    if (d && baud) *baud = d->baud;
    if (d && dataBits) *dataBits = d->databits;
    if (d && parity) *parity = d->parity;
    if (d && stopBits) *stopBits = d->stopbits;
    if (d && flow) *flow = d->flow;
    return done(d, HID_INVALID_HANDLE);
}

EXPORT int HidUart_SetUartConfig(void *h, uint32_t baud, uint8_t dataBits, uint8_t parity, uint8_t stopBits, uint8_t flow)
{
    Dev *d = lock_dev(h, L_HID);
    if (d) { d->baud = baud; d->databits = dataBits; d->parity = parity; d->stopbits = stopBits; d->flow = flow; }
    return done(d, HID_INVALID_HANDLE);
}

EXPORT int HidUart_GetTimeouts(void *h, uint32_t *rd, uint32_t *wr)
{
    Dev *d = lock_dev(h, L_HID);
    if (d && rd) *rd = d->rdto;
    if (d && wr) *wr = d->wrto;
    return done(d, HID_INVALID_HANDLE);
}

EXPORT int HidUart_SetTimeouts(void *h, uint32_t rd, uint32_t wr)
{
    Dev *d = lock_dev(h, L_HID);
    if (d) { d->rdto = rd; d->wrto = wr; }
    return done(d, HID_INVALID_HANDLE);
}

/* returns as soon as bytes wait, else after the read timeout with 0 bytes (and success) */
EXPORT int HidUart_Read(void *h, uint8_t *buf, uint32_t n, uint32_t *nread)
{
    struct timespec until;
    Dev *d = lock_dev(h, L_HID);
    size_t k = 0;

    if (d) {
        clock_gettime(CLOCK_MONOTONIC, &until);
        until.tv_sec += d->rdto / 1000;
        until.tv_nsec += (long)(d->rdto % 1000) * 1000000L;
        if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
        while (d->open && d->outlen == 0)
            if (pthread_cond_timedwait(&cv, &mu, &until) == ETIMEDOUT) break;
        if (d->open && buf) k = out_take(d, buf, n);
    }
    if (nread) *nread = (uint32_t)k;
    return done(d, HID_INVALID_HANDLE);
}

EXPORT int HidUart_Write(void *h, uint8_t *buf, uint32_t n, uint32_t *written)
{
    Dev *d = lock_dev(h, L_HID);
    if (d && buf) feed(d, buf, n);
    if (written) *written = d ? n : 0;
    return done(d, HID_INVALID_HANDLE);
}
