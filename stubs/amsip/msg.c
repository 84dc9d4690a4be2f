/* Stand-in for the amsip engine (not real SIP): parsing and building of the plain text messages
 * that the engine stand-in and the PBX stand-in exchange. */
#include "msg.h"
#include <arpa/inet.h>
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *dupn(const char *s, int n)
{
    char *d = malloc(n + 1);
    memcpy(d, s, n);
    d[n] = 0;
    return d;
}

msg_t *msg_parse(const char *buf, int len)
{
    msg_t *m = calloc(1, sizeof(msg_t));
    const char *end = buf + len, *p = buf;
    int first = 1;
    while (p < end) {
        const char *nl = memchr(p, '\n', end - p);
        int n = nl ? (int)(nl - p) : (int)(end - p);
        int ln = n;
        if (ln > 0 && p[ln - 1] == '\r')
            ln--;
        if (first) {
            char line[700];
            snprintf(line, sizeof line, "%.*s", ln, p);
            if (strncmp(line, "SIP/2.0 ", 8) == 0) {
                m->code = atoi(line + 8);
                char *r = strchr(line + 8, ' ');
                snprintf(m->reason, sizeof m->reason, "%s", r ? r + 1 : "");
            } else {
                char *sp = strchr(line, ' ');
                if (!sp) {
                    msg_free(m);
                    return NULL;
                }
                *sp = 0;
                snprintf(m->method, sizeof m->method, "%s", line);
                snprintf(m->uri, sizeof m->uri, "%s", sp + 1);
            }
            first = 0;
        } else if (ln == 0) {
            p = nl ? nl + 1 : end;
            break;
        } else if (m->nh < MSG_MAXH) {
            const char *c = memchr(p, ':', ln);
            if (c) {
                const char *v = c + 1;
                while (v < p + ln && *v == ' ')
                    v++;
                m->hn[m->nh] = dupn(p, (int)(c - p));
                m->hv[m->nh] = dupn(v, (int)(p + ln - v));
                m->nh++;
            }
        }
        p = nl ? nl + 1 : end;
    }
    if (first) {
        msg_free(m);
        return NULL;
    }
    m->blen = (int)(end - p);
    m->body = dupn(p, m->blen);
    if (m->code) {
        const char *cs = msg_get(m, "CSeq", 0);
        const char *sp = cs ? strchr(cs, ' ') : NULL;
        if (sp)
            snprintf(m->method, sizeof m->method, "%s", sp + 1);
    }
    return m;
}

msg_t *msg_request(const char *method, const char *uri)
{
    msg_t *m = calloc(1, sizeof(msg_t));
    snprintf(m->method, sizeof m->method, "%s", method);
    snprintf(m->uri, sizeof m->uri, "%s", uri);
    m->body = dupn("", 0);
    return m;
}

msg_t *msg_response(const msg_t *req, int code)
{
    static const char *copied[] = { "Via", "From", "To", "Call-ID", "CSeq" };
    msg_t *m = calloc(1, sizeof(msg_t));
    m->code = code;
    snprintf(m->method, sizeof m->method, "%s", req->method);
    snprintf(m->reason, sizeof m->reason, "%s", msg_reason(code));
    for (unsigned k = 0; k < sizeof copied / sizeof copied[0]; k++)
        for (int i = 0; i < req->nh; i++)
            if (strcasecmp(req->hn[i], copied[k]) == 0)
                msg_add(m, req->hn[i], req->hv[i]);
    m->body = dupn("", 0);
    return m;
}

msg_t *msg_dup(const msg_t *s)
{
    if (!s)
        return NULL;
    msg_t *m = calloc(1, sizeof(msg_t));
    *m = *s;
    for (int i = 0; i < s->nh; i++) {
        m->hn[i] = strdup(s->hn[i]);
        m->hv[i] = strdup(s->hv[i]);
    }
    m->body = dupn(s->body ? s->body : "", s->blen);
    return m;
}

void msg_free(msg_t *m)
{
    if (!m)
        return;
    for (int i = 0; i < m->nh; i++) {
        free(m->hn[i]);
        free(m->hv[i]);
    }
    free(m->body);
    free(m);
}

void msg_add(msg_t *m, const char *name, const char *val)
{
    if (m->nh >= MSG_MAXH)
        return;
    m->hn[m->nh] = strdup(name);
    m->hv[m->nh] = strdup(val ? val : "");
    m->nh++;
}

void msg_set(msg_t *m, const char *name, const char *val)
{
    for (int i = 0; i < m->nh; i++)
        if (strcasecmp(m->hn[i], name) == 0) {
            free(m->hv[i]);
            m->hv[i] = strdup(val ? val : "");
            return;
        }
    msg_add(m, name, val);
}

const char *msg_get(const msg_t *m, const char *name, int index)
{
    for (int i = 0; i < m->nh; i++)
        if (strcasecmp(m->hn[i], name) == 0 && index-- == 0)
            return m->hv[i];
    return NULL;
}

void msg_del(msg_t *m, const char *name, int index)
{
    for (int i = 0; i < m->nh; i++)
        if (strcasecmp(m->hn[i], name) == 0 && index-- == 0) {
            free(m->hn[i]);
            free(m->hv[i]);
            memmove(&m->hn[i], &m->hn[i + 1], (m->nh - i - 1) * sizeof(char *));
            memmove(&m->hv[i], &m->hv[i + 1], (m->nh - i - 1) * sizeof(char *));
            m->nh--;
            return;
        }
}

void msg_body(msg_t *m, const char *ctype, const char *body, int len)
{
    free(m->body);
    m->body = dupn(body ? body : "", len);
    m->blen = len;
    if (ctype)
        msg_set(m, "Content-Type", ctype);
}

int msg_build(const msg_t *m, char *out, int max)
{
    int n;
    if (m->code)
        n = snprintf(out, max, "SIP/2.0 %d %s\r\n", m->code, m->reason);
    else
        n = snprintf(out, max, "%s %s\r\n", m->method, m->uri);
    for (int i = 0; i < m->nh && n < max; i++)
        if (strcasecmp(m->hn[i], "Content-Length") != 0)
            n += snprintf(out + n, max - n, "%s: %s\r\n", m->hn[i], m->hv[i]);
    if (n < max)
        n += snprintf(out + n, max - n, "Content-Length: %d\r\n\r\n", m->blen);
    if (n + m->blen > max)
        return -1;
    memcpy(out + n, m->body, m->blen);
    return n + m->blen;
}

const char *msg_reason(int code)
{
    switch (code) {
    case 100: return "Trying";
    case 180: return "Ringing";
    case 183: return "Session Progress";
    case 200: return "OK";
    case 202: return "Accepted";
    case 302: return "Moved Temporarily";
    case 401: return "Unauthorized";
    case 403: return "Forbidden";
    case 404: return "Not Found";
    case 408: return "Request Timeout";
    case 480: return "Temporarily Unavailable";
    case 481: return "Call Does Not Exist";
    case 486: return "Busy Here";
    case 487: return "Request Terminated";
    case 603: return "Decline";
    }
    return code < 300 ? "OK" : "Failure";
}

int msg_cseq(const msg_t *m)
{
    const char *cs = msg_get(m, "CSeq", 0);
    return cs ? atoi(cs) : 0;
}

/* Strips display name, angle brackets, scheme and parameters: "user@host:port". */
static void addr_plain(const char *addr, char *out, int max)
{
    const char *s = addr ? addr : "";
    const char *lt = strchr(s, '<');
    char tmp[1024];
    if (lt) {
        const char *gt = strchr(lt, '>');
        snprintf(tmp, sizeof tmp, "%.*s", gt ? (int)(gt - lt - 1) : (int)strlen(lt + 1), lt + 1);
    } else
        snprintf(tmp, sizeof tmp, "%s", s);
    char *p = tmp;
    while (*p == ' ')
        p++;
    if (strncasecmp(p, "sips:", 5) == 0)
        p += 5;
    else if (strncasecmp(p, "sip:", 4) == 0)
        p += 4;
    p[strcspn(p, ";?> ")] = 0;
    snprintf(out, max, "%s", p);
}

void addr_user(const char *addr, char *out, int max)
{
    char plain[1024];
    addr_plain(addr, plain, sizeof plain);
    char *at = strrchr(plain, '@');
    if (at)
        *at = 0;
    snprintf(out, max, "%s", plain);
}

int addr_resolve(const char *addr, struct sockaddr_in *sa, int default_port)
{
    char plain[1024];
    addr_plain(addr, plain, sizeof plain);
    char *host = strrchr(plain, '@');
    host = host ? host + 1 : plain;
    int port = default_port;
    char *colon = strchr(host, ':');
    if (colon) {
        *colon = 0;
        port = atoi(colon + 1);
    }
    memset(sa, 0, sizeof *sa);
    sa->sin_family = AF_INET;
    sa->sin_port = htons(port);
    if (strcasecmp(host, "localhost") == 0)
        host = "127.0.0.1";
    if (inet_pton(AF_INET, host, &sa->sin_addr) != 1)
        return -1;
    if ((ntohl(sa->sin_addr.s_addr) >> 24) != 127)
        return -1;
    return 0;
}
