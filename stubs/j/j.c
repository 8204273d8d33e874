/* j.c -- STAND-IN for the array-language engine "j" (libj.so) that RenvoRio loads.
 * This is NOT the engine. It is a small right-to-left line runner that understands the
 * sentence shapes RenvoRio itself sends (JInterface.JeFirst, JForm.signalevent/OnKeyDown,
 * JWebSocket.signalevent) and the few a user needs to drive windows (wd) from the session
 * or a script. See stubs/README.md and /work/shared/DESIGN.md section 2.
 * Build: gcc -shared -fPIC -O2 -Wall -o obj/libj.so stubs/j/j.c -lpthread (the project globs stubs/j)
 * Exports: JInit JSM JDo JFree Jga JGetLocale.
 * State: evaluation state lives in a per-call Ctx (JDo may be re-entered from a wd callback and
 * run on two threads); only the shared name table is guarded, never across a callback. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <stdarg.h>
#include <ctype.h>
#include <pthread.h>

#define JCHAR 2
#define JINT 4
#define JBOX 32
#define TTAB 64    /* name/value table from a wd rc -2 result (raw pairs in c, n bytes) */
#define TVERB 128
#define INF INT64_MAX
#define EXP __attribute__((visibility("default")))

typedef intptr_t I;
typedef long long LL;
typedef I *A; /* engine array: k flag m t c n r shape... data at byte offset k */

enum { VK_PRIM = 1, VK_BUILTIN, VK_FOREIGN, VK_EXPL, VK_CONST, VK_POWER, VK_UNDEF };

typedef struct V {
  int t, r, vk;        /* type; rank (0 scalar, 1 list, 2 for the 0x0 empty); verb kind */
  long n;              /* item count (bytes for JCHAR/TTAB) */
  long m, k;           /* foreign m!:k; power count in k */
  char *c;             /* JCHAR/TTAB data (NUL-terminated) */
  LL *i;               /* JINT data */
  struct V **b;        /* JBOX items */
  struct V *u;         /* CONST value, POWER verb */
  char *s;             /* PRIM/BUILTIN/UNDEF name, EXPL body */
} V;

typedef void (*OutF)(void *, int, const char *);
typedef int (*WdF)(void *, int, A, A *);
typedef char *(*InF)(void *, const char *);
typedef struct { char *nm; V *v; } Ent;
typedef struct JT {
  char *brk;            /* first word: points at the break byte */
  char brkb;
  OutF out; WdF wd; InF in;
  pthread_mutex_t mu;   /* guards tab only; never held across a callback */
  Ent *tab; int ntab, ctab;
} JT;

typedef struct Rd { char **ln; int n, i, sess; } Rd; /* lines of a script, body or JDo (sess) */
typedef struct Mem { struct Mem *nx; LL pad; } Mem;
typedef struct Ctx {
  JT *jt; Mem *mem;
  V *y;                 /* y of the running explicit verb (NULL outside one) */
  const char *line;     /* the sentence being run, for error messages */
  int err, depth;
  Rd *rd;               /* where a 3 : 0 definition reads its lines */
} Ctx;

static V BLANK;         /* the "value" of a blank/comment line */

/* ---------- memory: per-call arena (c != NULL) or persistent malloc (c == NULL) ---------- */
static void *al(Ctx *c, size_t n) {
  if (!c) { void *p = calloc(1, n ? n : 1); if (!p) abort(); return p; }
  Mem *m = calloc(1, sizeof(Mem) + n + 1); if (!m) abort();
  m->nx = c->mem; c->mem = m; return m + 1;
}
static void freearena(Ctx *c) { while (c->mem) { Mem *m = c->mem; c->mem = m->nx; free(m); } }
static char *sdup(Ctx *c, const char *s, long n) {
  if (n < 0) n = (long)strlen(s);
  char *z = al(c, n + 1); memcpy(z, s, n); z[n] = 0; return z;
}

/* ---------- values ---------- */
static V *mkc(Ctx *c, const char *s, long n) {
  if (n < 0) n = (long)strlen(s);
  V *z = al(c, sizeof(V)); z->t = JCHAR; z->r = n != 1; z->n = n; z->c = sdup(c, s, n); return z;
}
static V *mki(Ctx *c, long n) {
  V *z = al(c, sizeof(V)); z->t = JINT; z->r = 1; z->n = n; z->i = al(c, (n + 1) * sizeof(LL)); return z;
}
static V *sci(Ctx *c, LL x) { V *z = mki(c, 1); z->r = 0; z->i[0] = x; return z; }
static V *mkb(Ctx *c, long n) {
  V *z = al(c, sizeof(V)); z->t = JBOX; z->r = 1; z->n = n; z->b = al(c, (n + 1) * sizeof(V *)); return z;
}
static V *mkv(Ctx *c, int vk, const char *s) {
  V *z = al(c, sizeof(V)); z->t = TVERB; z->vk = vk; if (s) z->s = sdup(c, s, -1); return z;
}
static V *empty(Ctx *c) { return mki(c, 0); }
static int isempty(V *v) { return v->t != TVERB && v->n == 0; }

static V *copyv(Ctx *c, V *v) {
  if (!v) return NULL;
  V *z = al(c, sizeof(V)); *z = *v;
  if (v->c) { z->c = al(c, v->n + 1); memcpy(z->c, v->c, v->n); }
  if (v->i) { z->i = al(c, (v->n + 1) * sizeof(LL)); memcpy(z->i, v->i, v->n * sizeof(LL)); }
  if (v->b) { z->b = al(c, (v->n + 1) * sizeof(V *)); for (long j = 0; j < v->n; j++) z->b[j] = copyv(c, v->b[j]); }
  if (v->s) z->s = sdup(c, v->s, -1);
  if (v->u) z->u = copyv(c, v->u);
  return z;
}
static void freev(V *v) {
  if (!v) return;
  free(v->c); free(v->i); free(v->s); freev(v->u);
  if (v->b) { for (long j = 0; j < v->n; j++) freev(v->b[j]); free(v->b); }
  free(v);
}

/* ---------- string builder (malloc), finished into the arena ---------- */
typedef struct { char *p; long n, cap; } SB;
static void sbn(SB *b, const char *s, long n) {
  if (n < 0) n = (long)strlen(s);
  if (b->n + n + 1 > b->cap) { b->cap = (b->n + n + 1) * 2 + 64; b->p = realloc(b->p, b->cap); if (!b->p) abort(); }
  memcpy(b->p + b->n, s, n); b->n += n; b->p[b->n] = 0;
}
static void sbs(SB *b, const char *s) { sbn(b, s, -1); }
static void sbch(SB *b, char ch, long k) { while (k-- > 0) sbn(b, &ch, 1); }
static char *sbdone(Ctx *c, SB *b, long *len) {
  char *z = sdup(c, b->p ? b->p : "", b->n); if (len) *len = b->n; free(b->p); b->p = 0; b->n = b->cap = 0; return z;
}

/* ---------- output ---------- */
static void out(Ctx *c, int type, const char *s) {
  if (c->jt->out) c->jt->out(c->jt, type, s);
  else { fputs(s, type == 2 ? stderr : stdout); fflush(type == 2 ? stderr : stdout); }
}
/* Reports an error once (the innermost), as |stand-in engine: WHAT: SENTENCE */
static V *fail(Ctx *c, int e, const char *fmt, ...) {
  if (!c->err) {
    char m[512]; va_list ap; va_start(ap, fmt); vsnprintf(m, sizeof m, fmt, ap); va_end(ap);
    SB b = {0}; sbs(&b, "|stand-in engine: "); sbs(&b, m); sbs(&b, ": ");
    sbs(&b, c->line ? c->line : ""); sbs(&b, "\n");
    out(c, 2, b.p); free(b.p);
  }
  c->err = e ? e : 3; return NULL;
}
#define NU(c) fail(c, 3, "not understood")

/* ---------- the shared name table (one namespace; locatives name the same one) ---------- */
static char *stripname(Ctx *c, const char *nm) {
  long n = (long)strlen(nm);
  if (n > 2 && nm[n - 1] == '_') {
    long p = n - 2;
    while (p > 0 && nm[p] != '_') p--;
    if (p > 0 && nm[p - 1] != '_') return sdup(c, nm, p);
  }
  return sdup(c, nm, n);
}
static Ent *find(JT *jt, const char *k) {
  for (int j = 0; j < jt->ntab; j++) if (!strcmp(jt->tab[j].nm, k)) return &jt->tab[j];
  return NULL;
}
static V *getname(Ctx *c, const char *nm) {
  char *k = stripname(c, nm); V *z = NULL; JT *jt = c->jt;
  pthread_mutex_lock(&jt->mu);
  Ent *e = find(jt, k); if (e) z = copyv(c, e->v);
  pthread_mutex_unlock(&jt->mu);
  return z;
}
static void setname(Ctx *c, const char *nm, V *v) {
  char *k = stripname(c, nm); V *pv = copyv(NULL, v), *old = NULL; JT *jt = c->jt;
  pthread_mutex_lock(&jt->mu);
  Ent *e = find(jt, k);
  if (e) { old = e->v; e->v = pv; }
  else {
    if (jt->ntab == jt->ctab) { jt->ctab = jt->ctab * 2 + 16; jt->tab = realloc(jt->tab, jt->ctab * sizeof(Ent)); if (!jt->tab) abort(); }
    jt->tab[jt->ntab].nm = sdup(NULL, k, -1); jt->tab[jt->ntab++].v = pv;
  }
  pthread_mutex_unlock(&jt->mu);
  freev(old);
}
static const char *builtins[] = { "echo", "smoutput", "wd", "load", "wdhandler", 0 };
static int isbuiltin(const char *k) {
  for (int j = 0; builtins[j]; j++) if (!strcmp(builtins[j], k)) return 1;
  return 0;
}

/* ---------- formatting (": and display) ---------- */
static void fmtint(SB *b, LL x) {
  char t[32];
  if (x == INF) sbs(b, "_");
  else if (x == -INF) sbs(b, "__");
  else { snprintf(t, sizeof t, "%lld", x < 0 ? -x : x); if (x < 0) sbs(b, "_"); sbs(b, t); }
}
static long u8len(const char *s, long n) { long k = 0; for (long j = 0; j < n; j++) k += ((unsigned char)s[j] & 0xC0) != 0x80; return k; }
static char *fmt(Ctx *c, V *v, long *len);

/* one-row box drawing: +---+--+ / |abc|xy| / +---+--+ (multi-line contents padded) */
static void fmtbox(Ctx *c, SB *b, V *v) {
  long n = v->n, h = 1;
  char **tx = al(c, (n + 1) * sizeof(char *)); long *w = al(c, (n + 1) * sizeof(long));
  for (long j = 0; j < n; j++) {
    long len, lines = 1, st = 0; tx[j] = fmt(c, v->b[j], &len);
    for (long q = 0; q <= len; q++)
      if (q == len || tx[j][q] == '\n') { long l = u8len(tx[j] + st, q - st); if (l > w[j]) w[j] = l; if (q < len) lines++; st = q + 1; }
    if (lines > h) h = lines;
  }
  for (long row = -1; row <= h; row++) {
    if (row > -1) sbs(b, "\n");
    int bord = row == -1 || row == h;
    sbs(b, bord ? "+" : "|");
    for (long j = 0; j < n; j++) {
      if (bord) sbch(b, '-', w[j]);
      else {
        const char *p = tx[j]; long ln = 0;
        while (ln < row && p) { p = strchr(p, '\n'); if (p) p++; ln++; }
        long l = 0;
        if (p) { const char *e = strchr(p, '\n'); l = e ? e - p : (long)strlen(p); sbn(b, p, l); }
        sbch(b, ' ', w[j] - (p ? u8len(p, l) : 0));
      }
      sbs(b, bord ? "+" : "|");
    }
  }
}
static void fmtverb(Ctx *c, SB *b, V *v) {
  char t[64];
  switch (v->vk) {
  case VK_FOREIGN: snprintf(t, sizeof t, "%ld!:%ld", v->m, v->k); sbs(b, t); break;
  case VK_EXPL:
    if (strchr(v->s, '\n')) { sbs(b, "3 : 0\n"); sbs(b, v->s); sbs(b, "\n)"); }
    else { sbs(b, "3 : '"); for (char *p = v->s; *p; p++) { if (*p == '\'') sbs(b, "'"); sbn(b, p, 1); } sbs(b, "'"); }
    break;
  case VK_CONST: sbs(b, "("); sbs(b, fmt(c, v->u, 0)); sbs(b, ")\"_"); break;
  case VK_POWER: fmtverb(c, b, v->u); snprintf(t, sizeof t, "^:%ld", v->k); sbs(b, t); break;
  default: sbs(b, v->s ? v->s : "");
  }
}
static char *fmt(Ctx *c, V *v, long *len) {
  SB b = {0};
  if (v->t == JCHAR) sbn(&b, v->c, v->n);
  else if (v->t == JINT) for (long j = 0; j < v->n; j++) { if (j) sbs(&b, " "); fmtint(&b, v->i[j]); }
  else if (v->t == JBOX) { if (v->n) fmtbox(c, &b, v); }
  else if (v->t == TTAB) {
    const char *p = v->c, *e = v->c + v->n; int first = 1;
    while (p < e) {
      const char *nm = p; p += strlen(p) + 1; if (p > e) break;
      const char *val = p; p += strlen(p) + 1;
      if (!first) sbs(&b, "\n");
      first = 0; sbs(&b, nm); sbs(&b, " "); sbs(&b, val);
    }
  } else if (v->t == TVERB) fmtverb(c, &b, v);
  return sbdone(c, &b, len);
}
static void show(Ctx *c, V *v) {  /* output type 1: text + "\n" */
  long n; char *s = fmt(c, v, &n); SB b = {0}; sbn(&b, s, n); sbs(&b, "\n"); out(c, 1, b.p); free(b.p);
}

/* ---------- words ---------- */
enum { K_N, K_NAME, K_PRIM };
typedef struct { int k; char *s; V *v; } Tok;
static const char *prims[] = { ";", ",", "<", ">", "{", "=", "[", "]", "$", "\":", "=:", "=.", ":", "!:", "^:", "\"", "(", ")", "i.", 0 };
static int isnm(int ch) { return isalnum(ch) || ch == '_'; }

static int parsenum(const char *p, long n, LL *x) {
  int neg = 0; LL z = 0;
  if (n > 0 && p[0] == '_') { neg = 1; p++; n--; if (n == 0) { *x = INF; return 1; } if (n == 1 && *p == '_') { *x = -INF; return 1; } }
  if (n == 0) return 0;
  for (long j = 0; j < n; j++) { if (!isdigit((unsigned char)p[j])) return 0; z = z * 10 + (p[j] - '0'); }
  *x = neg ? -z : z; return 1;
}

/* Splits a sentence into words (J-like: numeric strands are one word; NB. ends the line).
   Returns the count, or -1 after reporting an error. */
static int words(Ctx *c, const char *s, Tok **tz) {
  int cap = (int)strlen(s) + 2, nt = 0; Tok *t = al(c, cap * sizeof(Tok));
  const char *p = s;
  while (*p) {
    unsigned char ch = (unsigned char)*p;
    if (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n') { p++; continue; }
    if (ch == '\'') {
      SB b = {0}; p++;
      for (;;) {
        if (!*p) { free(b.p); fail(c, 3, "open quote"); return -1; }
        if (*p == '\'') { if (p[1] == '\'') { sbn(&b, p, 1); p += 2; continue; } p++; break; }
        sbn(&b, p++, 1);
      }
      long n; char *q = sbdone(c, &b, &n);
      t[nt].k = K_N; t[nt++].v = mkc(c, q, n);
    } else if (isalpha(ch)) {
      const char *q = p; while (isnm((unsigned char)*q)) q++;
      const char *nm_end = q; while (*q == '.' || *q == ':') q++;
      if (q - p == 3 && !strncmp(p, "NB.", 3)) break;
      if (q != nm_end) {
        if (q - p == 2 && !strncmp(p, "i.", 2)) { t[nt].k = K_PRIM; t[nt++].s = "i."; }
        else { fail(c, 3, "not understood"); return -1; }
      } else { t[nt].k = K_NAME; t[nt++].s = sdup(c, p, q - p); }
      p = q;
    } else if (isdigit(ch) || ch == '_') {
      LL buf[256]; int k = 0;
      for (;;) {
        const char *q = p; while (isnm((unsigned char)*q) || *q == '.') q++;
        if (k == 256 || !parsenum(p, q - p, &buf[k])) { fail(c, 3, "not understood"); return -1; }
        k++; p = q;
        const char *r = p; while (*r == ' ' || *r == '\t') r++;
        /* m!:n takes one number on the right, so 2!:55 4 is 2!:55 applied to 4 */
        if (r != p && (isdigit((unsigned char)*r) || *r == '_') && !(nt && t[nt - 1].k == K_PRIM && !strcmp(t[nt - 1].s, "!:"))) p = r;
        else break;
      }
      V *v = mki(c, k); memcpy(v->i, buf, k * sizeof(LL)); if (k == 1) v->r = 0;
      t[nt].k = K_N; t[nt++].v = v;
    } else {
      const char *q = p + 1; while (*q == '.' || *q == ':') q++;
      int j; for (j = 0; prims[j]; j++) if ((long)strlen(prims[j]) == q - p && !strncmp(prims[j], p, q - p)) break;
      if (!prims[j] || !strcmp(prims[j], "i.")) { fail(c, 3, "not understood"); return -1; }
      t[nt].k = K_PRIM; t[nt++].s = (char *)prims[j]; p = q;
    }
  }
  *tz = t; return nt;
}

/* ---------- engine arrays and the wd callback ---------- */
EXP A Jga(void *jt, I t, I n, I r, I *s) {
  (void)jt;
  if (r < 0) r = 0;
  if (n < 0) n = 0;
  I k = (7 + r) * (I)sizeof(I), esz = t == JCHAR ? 1 : (I)sizeof(I), m = k + n * esz + sizeof(I);
  A z = calloc(1, m); if (!z) return NULL;
  z[0] = k; z[1] = 0; z[2] = m; z[3] = t; z[4] = 1; z[5] = n; z[6] = r;
  for (I j = 0; j < r; j++) z[7 + j] = s ? s[j] : n;
  return z;
}
static V *fromA(Ctx *c, A z) {  /* z from the wd callback: JCHAR text or JINT list */
  if (!z) return empty(c);
  I t = z[3] & 0x1fffff, n = z[5]; char *d = (char *)z + z[0]; V *v;
  if (t == JINT) { v = mki(c, n); memcpy(v->i, d, n * sizeof(LL)); }
  else v = mkc(c, d, n);
  return v;
}
/* Calls wd with t and y (text as JCHAR; integers as JINT). Returns the value or NULL. */
static V *wdcall(Ctx *c, int t, V *y) {
  JT *jt = c->jt; A w, z = NULL; int rc;
  if (y->t == JBOX && y->n == 1) y = y->b[0];
  if (!jt->wd) return fail(c, 3, "no wd callback");
  if (y->t == JCHAR || (y->n == 0 && y->t != TVERB && y->t != JBOX)) {
    I n = y->t == JCHAR ? y->n : 0, s = n; w = Jga(jt, JCHAR, n, 1, &s);
    if (n) memcpy((char *)w + w[0], y->c, n);
  } else if (y->t == JINT && t != 0) {
    I s = y->n; w = Jga(jt, JINT, y->n, 1, &s); memcpy((char *)w + w[0], y->i, y->n * sizeof(LL));
  } else return fail(c, 3, "domain error (wd wants text%s)", t ? " or integers" : "");
  rc = jt->wd(jt, t, w, &z);      /* may re-enter JDo (events); no lock is held here */
  free(w);
  if (rc == 0) { free(z); return mkc(c, "", 0); }
  if (rc == -1 || rc == -2) {
    V *v = fromA(c, z); free(z);
    if (rc == -2) { v->t = TTAB; v->r = 1; }
    return v;
  }
  free(z);
  if (rc > 0) {
    A q = Jga(jt, JCHAR, 3, 1, NULL), e = NULL; memcpy((char *)q + q[0], "qer", 3);
    int r2 = jt->wd(jt, 0, q, &e); free(q);
    V *m = r2 == -1 ? fromA(c, e) : mkc(c, "", 0); free(e);
    if (!c->err) {
      SB b = {0}; sbs(&b, "|wd: "); sbn(&b, m->c, m->n); sbs(&b, "\n"); out(c, 2, b.p); free(b.p);
    }
    c->err = rc; return NULL;
  }
  return fail(c, 3, "wd returned %d", rc);
}

/* ---------- lines: scripts, verb bodies ---------- */
static V *evalline(Ctx *c, const char *line, int disp);
static Rd *splitlines(Ctx *c, const char *s, long n) {
  Rd *r = al(c, sizeof(Rd)); long cnt = 1;
  for (long j = 0; j < n; j++) cnt += s[j] == '\n';
  r->ln = al(c, (cnt + 1) * sizeof(char *));
  long st = 0;
  for (long j = 0; j <= n; j++)
    if (j == n || s[j] == '\n') {
      long e = j; if (e > st && s[e - 1] == '\r') e--;
      if (j < n || e > st) r->ln[r->n++] = sdup(c, s + st, e - st);
      st = j + 1;
    }
  return r;
}
static int brkcheck(Ctx *c) {
  if (*c->jt->brk) { *c->jt->brk = 0; fail(c, 2, "attention interrupt"); return 1; }
  return 0;
}
/* Runs the lines of r (a script when sc, else a verb body); value: the last line's value. */
static V *runlines(Ctx *c, Rd *r, V *y, int sc) {
  if (++c->depth > 100) { c->depth--; return fail(c, 3, "stack error"); }
  Rd *ord = c->rd; V *oy = c->y, *last = mkc(c, "", 0);
  c->rd = r; c->y = sc ? NULL : y;
  while (r->i < r->n && !c->err) {
    if (brkcheck(c)) break;
    V *v = evalline(c, r->ln[r->i++], 0);
    if (v && v != &BLANK) last = v;
  }
  c->rd = ord; c->y = oy; c->depth--;
  return c->err ? NULL : sc ? mkc(c, "", 0) : last;
}
static V *runfile(Ctx *c, V *y) {
  if (y->t == JBOX && y->n == 1) y = y->b[0];
  if (y->t != JCHAR) return fail(c, 3, "domain error (file name)");
  FILE *f = fopen(y->c, "rb");
  if (!f) return fail(c, 4, "file name error (%s)", y->c);
  SB b = {0}; char buf[4096]; size_t k;
  while ((k = fread(buf, 1, sizeof buf, f)) > 0) sbn(&b, buf, (long)k);
  fclose(f);
  long n; char *s = sbdone(c, &b, &n);
  return runlines(c, splitlines(c, s, n), NULL, 1);
}
/* 3 : 0 -- the definition's lines run to a line ")": from the script/body being run, else
   from the input callback (session) */
static V *readdef(Ctx *c) {
  SB b = {0}; int first = 1;
  for (;;) {
    char *ln;
    if (c->rd && c->rd->i < c->rd->n) ln = c->rd->ln[c->rd->i++];
    else if ((!c->rd || c->rd->sess) && c->jt->in) { char *p = c->jt->in(c->jt, ""); if (!p) break; ln = sdup(c, p, -1); }
    else break;
    long n = (long)strlen(ln); while (n && (ln[n - 1] == ' ' || ln[n - 1] == '\r' || ln[n - 1] == '\n')) n--;
    if (n == 1 && ln[0] == ')') break;
    if (!first) sbs(&b, "\n");
    first = 0; sbs(&b, ln);
  }
  return mkv(c, VK_EXPL, sbdone(c, &b, NULL));
}

/* ---------- wdhandler: wd 'q', names from the pairs, then the sysevent / sysdefault verb ---------- */
static int isverb(Ctx *c, const char *nm) { V *v = getname(c, nm); return v && v->t == TVERB; }
static V *apply1(Ctx *c, V *f, V *y);
static V *wdhandler(Ctx *c) {
  V *q = wdcall(c, 0, mkc(c, "q", 1));
  if (!q) return NULL;
  if (q->t != TTAB) return fail(c, 3, "wd 'q' gave no event table");
  const char *p = q->c, *e = q->c + q->n, *ev = NULL, *df = NULL;
  while (p < e) {
    const char *nm = p; p += strlen(p) + 1; if (p > e) break;
    const char *val = p; p += strlen(p) + 1;
    if (!*nm) continue;
    setname(c, nm, mkc(c, val, -1));
    if (!strcmp(nm, "sysevent")) ev = val;
    if (!strcmp(nm, "sysdefault")) df = val;
  }
  const char *h = ev && *ev && isverb(c, ev) ? ev : df && *df && isverb(c, df) ? df : NULL;
  if (h && !apply1(c, getname(c, h), mkc(c, "", 0))) return NULL;
  return empty(c);
}

/* ---------- primitives ---------- */
static V *ravel(Ctx *c, V *y) { V *z = al(c, sizeof(V)); *z = *y; if (z->r == 0) z->r = 1; return z; }
static V *box(Ctx *c, V *y) { V *z = mkb(c, 1); z->r = 0; z->b[0] = y; return z; }
static int match(V *a, V *b) {
  if (a->t != b->t || a->n != b->n) return a->n == 0 && b->n == 0 && a->t != TVERB && b->t != TVERB;
  if (a->t == JCHAR || a->t == TTAB) return !memcmp(a->c, b->c, a->n);
  if (a->t == JINT) return !memcmp(a->i, b->i, a->n * sizeof(LL));
  if (a->t == JBOX) { for (long j = 0; j < a->n; j++) if (!match(a->b[j], b->b[j])) return 0; return 1; }
  return 0;
}
static V *append(Ctx *c, V *x, V *y) {
  if (x->t == TVERB || y->t == TVERB || x->t == TTAB || y->t == TTAB) return fail(c, 3, "domain error");
  if (x->n == 0 && x->t != y->t) return ravel(c, y);
  if (y->n == 0 && x->t != y->t) return ravel(c, x);
  if (x->t != y->t) return fail(c, 3, "domain error");
  long n = x->n + y->n; V *z;
  if (x->t == JCHAR) { z = mkc(c, "", 0); z->c = al(c, n + 1); memcpy(z->c, x->c, x->n); memcpy(z->c + x->n, y->c, y->n); }
  else if (x->t == JINT) { z = mki(c, n); memcpy(z->i, x->i, x->n * sizeof(LL)); memcpy(z->i + x->n, y->i, y->n * sizeof(LL)); }
  else { z = mkb(c, n); memcpy(z->b, x->b, x->n * sizeof(V *)); memcpy(z->b + x->n, y->b, y->n * sizeof(V *)); }
  z->n = n; z->r = 1; return z;
}
static V *from(Ctx *c, V *x, V *y) {
  if (x->t != JINT || y->t == TVERB || y->t == TTAB) return fail(c, 3, "domain error");
  long n = x->n; V *z = y->t == JCHAR ? mkc(c, "", 0) : y->t == JINT ? mki(c, n) : mkb(c, n);
  if (y->t == JCHAR) z->c = al(c, n + 1);
  for (long j = 0; j < n; j++) {
    LL k = x->i[j]; if (k < 0) k += y->n;
    if (k < 0 || k >= y->n) return fail(c, 6, "index error");
    if (y->t == JCHAR) z->c[j] = y->c[k];
    else if (y->t == JINT) z->i[j] = y->i[k];
    else z->b[j] = y->b[k];
  }
  z->n = n; z->r = x->r; return z;
}
static V *equal(Ctx *c, V *x, V *y) {
  if (x->t == TVERB || y->t == TVERB) return fail(c, 3, "domain error");
  if (x->r && y->r && x->n != y->n) return fail(c, 9, "length error");
  long n = x->r ? x->n : y->n; V *z = mki(c, n); z->r = x->r > y->r ? x->r : y->r;
  for (long j = 0; j < n; j++) {
    long a = x->r ? j : 0, b = y->r ? j : 0;
    if (x->t != y->t) z->i[j] = 0;
    else if (x->t == JCHAR) z->i[j] = x->c[a] == y->c[b];
    else if (x->t == JINT) z->i[j] = x->i[a] == y->i[b];
    else if (x->t == JBOX) z->i[j] = match(x->b[a], y->b[b]);
    else z->i[j] = match(x, y);
  }
  return z;
}
static LL scalarint(V *v, int *ok) { *ok = v->t == JINT && v->n == 1; return *ok ? v->i[0] : 0; }

/* ---------- foreigns m!:k ---------- */
static int foreignok(long m, long k) {
  return (m == 0 && k == 0) || (m == 1 && k == 1) || (m == 2 && k == 55) || (m == 4 && k == 0) ||
         (m == 9 && k == 12) || (m == 11 && (k == 0 || k >= 2000));
}
static V *namecls(Ctx *c, V *nm) {  /* 4!:0: 3 verb, 0 noun, _1 undefined */
  if (nm->t != JCHAR) return fail(c, 3, "domain error");
  char *k = stripname(c, nm->c);
  if (c->y && !strcmp(k, "y")) return sci(c, 0);
  V *v = getname(c, k);
  return sci(c, v ? (v->t == TVERB ? 3 : 0) : isbuiltin(k) ? 3 : -1);
}
static V *foreign(Ctx *c, long m, long k, V *y) {
  int ok;
  if (m == 0) return runfile(c, y);
  if (m == 1) {
    if (scalarint(y, &ok) != 1 || !ok) return fail(c, 3, "domain error (1!:1 wants 1)");
    char *p = c->jt->in ? c->jt->in(c->jt, "") : NULL;
    return mkc(c, p ? p : "", -1);
  }
  if (m == 2) {
    LL n = scalarint(y, &ok); if (!ok) return fail(c, 3, "domain error");
    if (c->jt->out) c->jt->out(c->jt, 5, (const char *)(intptr_t)n); else exit((int)n);
    return empty(c);
  }
  if (m == 4) {
    if (y->t == JCHAR) return namecls(c, y);
    if (y->t != JBOX) return fail(c, 3, "domain error");
    V *z = mki(c, y->n); z->r = y->r;
    for (long j = 0; j < y->n; j++) { V *r = namecls(c, y->b[j]); if (!r) return NULL; z->i[j] = r->i[0]; }
    return z;
  }
  if (m == 9) return sci(c, 5);
  return wdcall(c, (int)k, y);
}

/* ---------- verbs ---------- */
static V *apply1(Ctx *c, V *f, V *y) {
  if (!f || !y) return NULL;
  if (y->t == TVERB) return NU(c);
  const char *s = f->s;
  switch (f->vk) {
  case VK_PRIM:
    if (!strcmp(s, ",")) return ravel(c, y);
    if (!strcmp(s, "<")) return box(c, y);
    if (!strcmp(s, ">")) {
      if (y->t != JBOX) return y;
      if (y->n == 1) return y->b[0];
      return fail(c, 3, "domain error (open of several boxes)");
    }
    if (!strcmp(s, "[") || !strcmp(s, "]")) return y;
    if (!strcmp(s, "$")) {
      V *z = mki(c, y->r == 2 ? 2 : y->r); if (y->r) z->i[0] = y->n;
      if (y->r == 2) z->i[1] = 0;
      return z;
    }
    if (!strcmp(s, "i.")) {
      if (y->t != JINT) return fail(c, 3, "domain error");
      if (y->r == 0) {
        if (y->i[0] < 0 || y->i[0] > 100000000) return fail(c, 3, "domain error");
        V *z = mki(c, y->i[0]); for (long j = 0; j < z->n; j++) z->i[j] = j;
        return z;
      }
      for (long j = 0; j < y->n; j++) if (y->i[j] == 0) { V *z = empty(c); z->r = y->n > 1 ? 2 : 1; return z; }
      return fail(c, 3, "domain error (i. of a shape)");
    }
    if (!strcmp(s, "\":")) { long n; char *t = fmt(c, y, &n); return mkc(c, t, n); }
    return NU(c);
  case VK_BUILTIN:
    if (!strcmp(s, "echo") || !strcmp(s, "smoutput")) { show(c, y); return empty(c); }
    if (!strcmp(s, "wd")) return wdcall(c, 0, y);
    if (!strcmp(s, "load")) return runfile(c, y);
    return wdhandler(c);
  case VK_FOREIGN: return foreign(c, f->m, f->k, y);
  case VK_EXPL: { long n = (long)strlen(f->s); return runlines(c, splitlines(c, f->s, n), y, 0); }
  case VK_CONST: return f->u;
  case VK_POWER: return f->k ? apply1(c, f->u, y) : empty(c);
  case VK_UNDEF: return fail(c, 21, "value error (%s)", s);
  }
  return NU(c);
}
static V *apply2(Ctx *c, V *f, V *x, V *y) {
  if (!f || !x || !y) return NULL;
  if (x->t == TVERB || y->t == TVERB) return NU(c);
  if (f->vk == VK_CONST) return f->u;
  if (f->vk == VK_UNDEF) return fail(c, 21, "value error (%s)", f->s);
  if (f->vk != VK_PRIM) return NU(c);
  const char *s = f->s;
  if (!strcmp(s, ";")) {
    if (y->t == JBOX) return append(c, box(c, x), y);
    V *z = mkb(c, 2); z->b[0] = x; z->b[1] = y; return z;
  }
  if (!strcmp(s, ",")) return append(c, x, y);
  if (!strcmp(s, "{")) return from(c, x, y);
  if (!strcmp(s, "=")) return equal(c, x, y);
  if (!strcmp(s, "[")) return x;
  if (!strcmp(s, "]")) return y;
  return NU(c);
}
/* conjunctions: 3 : body, m!:k, u^:n, u"n */
static V *doconj(Ctx *c, const char *s, V *u, V *n) {
  int ok; LL a, b;
  if (!strcmp(s, ":")) {
    a = scalarint(u, &ok);
    if (!ok || a != 3) return NU(c);
    if (n->t == JCHAR) return mkv(c, VK_EXPL, n->c);
    if (scalarint(n, &ok) == 0 && ok) return readdef(c);
    return NU(c);
  }
  if (!strcmp(s, "!:")) {
    a = scalarint(u, &ok); if (!ok) return NU(c);
    b = scalarint(n, &ok); if (!ok || !foreignok((long)a, (long)b)) return NU(c);
    V *z = mkv(c, VK_FOREIGN, NULL); z->m = (long)a; z->k = (long)b; return z;
  }
  if (!strcmp(s, "^:")) {
    if (u->t != TVERB || n->t == TVERB) return NU(c);
    b = n->t == JINT && n->n == 1 ? n->i[0] : -1;
    if (b != 0 && b != 1) return fail(c, 3, "domain error (^: wants 0 or 1)");
    V *z = mkv(c, VK_POWER, NULL); z->u = u; z->k = (long)b; return z;
  }
  if (!strcmp(s, "\"")) {
    if (u->t == TVERB) return u;
    V *z = mkv(c, VK_CONST, NULL); z->u = u; return z;
  }
  return NU(c);
}

/* ---------- the parser: J's right-to-left stack of parts of speech ---------- */
enum { P_NONE = 0, P_MARK = 1, P_ASG = 2, P_LP = 4, P_RP = 8, P_N = 16, P_V = 32, P_C = 64, P_NAME = 128 };
#define EDGE (P_MARK | P_ASG | P_LP)
#define EAVN (EDGE | P_V | P_N)
typedef struct { int p; V *v; const char *s; } It;

static It resolve(Ctx *c, Tok *t, int asgnext) {
  It z = { 0, NULL, t->s };
  if (t->k == K_N) { z.p = P_N; z.v = t->v; return z; }
  if (t->k == K_PRIM) {
    const char *s = t->s;
    if (!strcmp(s, "=:") || !strcmp(s, "=.")) z.p = P_ASG;
    else if (!strcmp(s, "(")) z.p = P_LP;
    else if (!strcmp(s, ")")) z.p = P_RP;
    else if (!strcmp(s, ":") || !strcmp(s, "!:") || !strcmp(s, "^:") || !strcmp(s, "\"")) z.p = P_C;
    else { z.p = P_V; z.v = mkv(c, VK_PRIM, s); }
    return z;
  }
  if (asgnext) { z.p = P_NAME; return z; }
  char *k = stripname(c, t->s);
  if (c->y && !strcmp(k, "y")) z.v = c->y;
  else if (!(z.v = getname(c, k))) z.v = mkv(c, isbuiltin(k) ? VK_BUILTIN : VK_UNDEF, k);
  z.p = z.v->t == TVERB ? P_V : P_N;
  return z;
}
/* Replaces the cnt items at depths a..a+cnt-1 (0 = top, the leftmost) with x. */
static void rep(It *st, int *sp, int a, int cnt, It x) {
  int lo = *sp - a - cnt;
  st[lo] = x;
  memmove(&st[lo + 1], &st[*sp - a], a * sizeof(It));
  *sp -= cnt - 1;
}
static V *parse(Ctx *c, Tok *t, int nt, int *asg) {
  It *st = al(c, (nt + 8) * sizeof(It)); int sp = 0, i = nt;
  *asg = 0;
#define CL(d) (sp > (d) ? st[sp - 1 - (d)].p : P_NONE)
#define S(d) st[sp - 1 - (d)]
  for (;;) {
    It r = { P_N, NULL, NULL };
    if ((CL(0) & EDGE) && CL(1) == P_V && CL(2) == P_N) {
      r.v = apply1(c, S(1).v, S(2).v); if (!r.v) return NULL;
      r.p = r.v->t == TVERB ? P_V : P_N; rep(st, &sp, 1, 2, r); *asg = 0; continue;
    }
    if ((CL(0) & EAVN) && CL(1) == P_V && CL(2) == P_V && CL(3) == P_N) {
      r.v = apply1(c, S(2).v, S(3).v); if (!r.v) return NULL;
      r.p = r.v->t == TVERB ? P_V : P_N; rep(st, &sp, 2, 2, r); *asg = 0; continue;
    }
    if ((CL(0) & EAVN) && CL(1) == P_N && CL(2) == P_V && CL(3) == P_N) {
      r.v = apply2(c, S(2).v, S(1).v, S(3).v); if (!r.v) return NULL;
      r.p = r.v->t == TVERB ? P_V : P_N; rep(st, &sp, 1, 3, r); *asg = 0; continue;
    }
    if ((CL(0) & EAVN) && (CL(1) & (P_V | P_N)) && CL(2) == P_C && (CL(3) & (P_V | P_N))) {
      r.v = doconj(c, S(2).s, S(1).v, S(3).v); if (!r.v) return NULL;
      r.p = r.v->t == TVERB ? P_V : P_N; rep(st, &sp, 1, 3, r); *asg = 0; continue;
    }
    if (CL(0) == P_NAME && CL(1) == P_ASG && (CL(2) & (P_V | P_N))) {
      r = S(2);
      if (r.v->t == TVERB && r.v->vk == VK_UNDEF) return fail(c, 21, "value error (%s)", r.v->s);
      setname(c, S(0).s, r.v); rep(st, &sp, 0, 3, r); *asg = 1; continue;
    }
    if (CL(0) == P_LP && (CL(1) & (P_V | P_N)) && CL(2) == P_RP) {
      r = S(1); rep(st, &sp, 0, 3, r); *asg = 0; continue;
    }
    if (i > 0) { i--; st[sp] = resolve(c, &t[i], CL(0) == P_ASG); sp++; continue; }
    if (i == 0) { i--; st[sp].p = P_MARK; st[sp].v = NULL; sp++; continue; }
    break;
  }
  if (sp == 1) return mkc(c, "", 0);
  if (sp != 2 || !(CL(1) & (P_N | P_V))) return NU(c);
  V *v = S(1).v;
  if (v->t == TVERB && v->vk == VK_UNDEF) return fail(c, 21, "value error (%s)", v->s);
  return v;
#undef CL
#undef S
}
/* Runs one line; disp: show a non-empty, non-assignment value (session lines). */
static V *evalline(Ctx *c, const char *line, int disp) {
  const char *ol = c->line; Tok *t; int asg;
  c->line = line;
  int nt = words(c, line, &t);
  V *v = nt < 0 ? NULL : nt == 0 ? &BLANK : parse(c, t, nt, &asg);
  if (v && v != &BLANK && disp && !asg && !isempty(v)) show(c, v);
  c->line = ol;
  return v;
}

/* ---------- exports ---------- */
EXP void *JInit(void) {
  JT *jt = calloc(1, sizeof(JT)); if (!jt) return NULL;
  jt->brk = &jt->brkb;
  pthread_mutex_init(&jt->mu, NULL);
  return jt;
}
EXP void JSM(void *p, void **cb) {
  JT *jt = p; if (!jt || !cb) return;
  jt->out = (OutF)cb[0]; jt->wd = (WdF)cb[1]; jt->in = (InF)cb[2];
}
/* Runs a sentence (UTF-8, NUL-terminated; several LF-separated lines run in turn). */
EXP int JDo(void *p, const char *s) {
  JT *jt = p; if (!jt || !s) return 3;
  Ctx c; memset(&c, 0, sizeof c); c.jt = jt;
  Rd *r = splitlines(&c, s, (long)strlen(s));
  c.rd = r; r->sess = 1;
  while (r->i < r->n && !c.err) evalline(&c, r->ln[r->i++], 1);
  int e = c.err;
  freearena(&c);
  return e;
}
/* Frees the names; jt itself stays (JFree may be called from inside an output callback). */
EXP int JFree(void *p) {
  JT *jt = p; if (!jt) return 0;
  pthread_mutex_lock(&jt->mu);
  Ent *tab = jt->tab; int n = jt->ntab;
  jt->tab = NULL; jt->ntab = jt->ctab = 0;
  pthread_mutex_unlock(&jt->mu);
  for (int j = 0; j < n; j++) { free(tab[j].nm); freev(tab[j].v); }
  free(tab);
  return 0;
}
EXP const char *JGetLocale(void *jt) { (void)jt; return "base"; }
