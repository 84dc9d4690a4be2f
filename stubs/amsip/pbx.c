/* Stand-in for a PBX (amsip-pbx), speaking the plain text messages of msg.h over loopback UDP with
 * the engine stand-in; not real SIP. It is the registrar (200, 403 for a wrong password, 404 for an
 * unknown number), routes requests and answers between registered phones by number (404 unknown,
 * 480 not registered), keeps presence (online, offline, on the phone, DND from PUBLISH), voicemail
 * counts and feature codes (*code on, #code off) from its accounts file, answers calls to its
 * voicemail number, and serves the CTI call controller over HTTP:
 * POST /callcontroller/<owner>/<number> with the owner's number and password (Basic).
 *
 * usage: amsip-pbx <sip port> <http port> <accounts file>
 * accounts file: "<number> <password> <new voicemails> <all voicemails> <feature codes, comma
 * separated>" a line, and "voicemail <number>"; '#' starts a comment. */
#define _GNU_SOURCE
#include "msg.h"
#include <arpa/inet.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    char num[32], pwd[64];
    int vm_new, vm_total, nfeat, registered, dnd, calls;
    char feat[16][16];
    int feat_on[16];
    struct sockaddr_in addr;
} account_t;

typedef struct { char callid[64], user[32], event[32], from[256], to[256]; struct sockaddr_in addr; int cseq, used; } psub_t;
typedef struct { char callid[64], a[32], b[32]; int up, used, local; } pcall_t;

static account_t acc[64];
static int nacc;
static psub_t subs[128];
static pcall_t pcalls[256];
static char voicemail[32];
static int sock, sip_port;

/* A new INVITE is routed a moment after its "100 Trying" went out, as over a real network. */
static struct { msg_t *m, *invite; struct sockaddr_in to, callee; long long due; } trying[64];

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

static account_t *account(const char *num)
{
    for (int i = 0; i < nacc; i++)
        if (strcmp(acc[i].num, num) == 0)
            return &acc[i];
    return NULL;
}

static pcall_t *pcall(const char *callid)
{
    for (int i = 0; i < 256; i++)
        if (pcalls[i].used && strcmp(pcalls[i].callid, callid) == 0)
            return &pcalls[i];
    return NULL;
}

static pcall_t *pcall_new(const char *callid)
{
    for (int i = 0; i < 256; i++)
        if (!pcalls[i].used) {
            memset(&pcalls[i], 0, sizeof pcalls[i]);
            pcalls[i].used = 1;
            snprintf(pcalls[i].callid, sizeof pcalls[i].callid, "%s", callid);
            return &pcalls[i];
        }
    return &pcalls[0];
}

static void send_to(const struct sockaddr_in *to, const msg_t *m)
{
    static char buf[MSG_MAX];
    int n = msg_build(m, buf, sizeof buf);
    if (n > 0)
        sendto(sock, buf, n, 0, (const struct sockaddr *)to, sizeof *to);
}

static void respond(const msg_t *req, const struct sockaddr_in *to, int code, const char *ctype, const char *body)
{
    msg_t *r = msg_response(req, code);
    if (body)
        msg_body(r, ctype, body, (int)strlen(body));
    send_to(to, r);
    msg_free(r);
}

static const char *status_of(const account_t *a)
{
    if (!a->registered) return "offline";
    if (a->dnd) return "dnd";
    if (a->calls > 0) return "phone";
    return "online";
}

static void body_for(const psub_t *sb, char *out, int max, const char **ctype)
{
    account_t *a = account(sb->user);
    int n = 0;
    out[0] = 0;
    if (strcasecmp(sb->event, "presence") == 0) {
        *ctype = "application/presence-list";
        for (int i = 0; i < nacc; i++)
            n += snprintf(out + n, max - n, "%s %s\r\n", acc[i].num, status_of(&acc[i]));
    } else if (strcasecmp(sb->event, "message-summary") == 0) {
        *ctype = "application/simple-message-summary";
        if (a)
            snprintf(out, max, "Messages-Waiting: %s\r\nVoice-Message: %d/%d\r\n", a->vm_new > 0 ? "yes" : "no",
                     a->vm_new, a->vm_total);
    } else {
        *ctype = "application/x-as-feature-event";
        for (int i = 0; a && i < a->nfeat; i++)
            n += snprintf(out + n, max - n, "%s %s\r\n", a->feat[i], a->feat_on[i] ? "on" : "off");
    }
}

static void notify(psub_t *sb)
{
    char body[4096], cseq[32], via[32], uri[300];
    const char *ctype;
    body_for(sb, body, sizeof body, &ctype);
    snprintf(uri, sizeof uri, "sip:%s@127.0.0.1:%d", sb->user, ntohs(sb->addr.sin_port));
    msg_t *m = msg_request("NOTIFY", uri);
    snprintf(via, sizeof via, "127.0.0.1:%d", sip_port);
    msg_add(m, "Via", via);
    msg_add(m, "From", sb->to);
    msg_add(m, "To", sb->from);
    msg_add(m, "Call-ID", sb->callid);
    snprintf(cseq, sizeof cseq, "%d NOTIFY", ++sb->cseq);
    msg_add(m, "CSeq", cseq);
    msg_add(m, "Event", sb->event);
    msg_add(m, "Subscription-State", "active");
    msg_body(m, ctype, body, (int)strlen(body));
    send_to(&sb->addr, m);
    msg_free(m);
}

static void notify_all(const char *event, const char *user)
{
    for (int i = 0; i < 128; i++)
        if (subs[i].used && strcasecmp(subs[i].event, event) == 0 && (!user || strcmp(subs[i].user, user) == 0))
            notify(&subs[i]);
}

static void on_subscribe(msg_t *m, const struct sockaddr_in *from)
{
    const char *callid = msg_get(m, "Call-ID", 0), *ev = msg_get(m, "Event", 0), *exp = msg_get(m, "Expires", 0);
    psub_t *sb = NULL;
    for (int i = 0; i < 128 && !sb; i++)
        if (subs[i].used && strcmp(subs[i].callid, callid ? callid : "") == 0)
            sb = &subs[i];
    if (exp && atoi(exp) == 0) {
        if (sb)
            sb->used = 0;
        respond(m, from, 200, NULL, NULL);
        return;
    }
    for (int i = 0; i < 128 && !sb; i++)
        if (!subs[i].used) {
            sb = &subs[i];
            memset(sb, 0, sizeof *sb);
        }
    if (!sb || !callid || !ev) {
        respond(m, from, 400, NULL, NULL);
        return;
    }
    sb->used = 1;
    snprintf(sb->callid, sizeof sb->callid, "%s", callid);
    snprintf(sb->event, sizeof sb->event, "%s", ev);
    snprintf(sb->from, sizeof sb->from, "%s", msg_get(m, "From", 0) ? msg_get(m, "From", 0) : "");
    snprintf(sb->to, sizeof sb->to, "%s", msg_get(m, "To", 0) ? msg_get(m, "To", 0) : "");
    addr_user(sb->from, sb->user, sizeof sb->user);
    sb->addr = *from;
    respond(m, from, 200, NULL, NULL);
    notify(sb);
}

static void on_register(msg_t *m, const struct sockaddr_in *from)
{
    char user[64], login[64] = "", pwd[64] = "";
    addr_user(msg_get(m, "To", 0), user, sizeof user);
    account_t *a = account(user);
    const char *auth = msg_get(m, "Authorization", 0), *exp = msg_get(m, "Expires", 0);
    if (!a) {
        respond(m, from, 404, NULL, NULL);
        return;
    }
    if (auth)
        sscanf(auth, "%63s %63s", login, pwd);
    if (strcmp(pwd, a->pwd) != 0) {
        respond(m, from, 403, NULL, NULL);
        return;
    }
    int was = a->registered;
    a->registered = !(exp && atoi(exp) == 0);
    a->addr = *from;
    if (!a->registered)
        a->calls = 0;
    respond(m, from, 200, NULL, NULL);
    printf("pbx: %s %s\n", a->num, a->registered ? "registered" : "unregistered");
    fflush(stdout);
    if (was != a->registered)
        notify_all("presence", NULL);
}

static void on_feature(msg_t *m, const struct sockaddr_in *from, const char *target)
{
    char user[64];
    addr_user(msg_get(m, "From", 0), user, sizeof user);
    account_t *a = account(user);
    for (int i = 0; a && i < a->nfeat; i++)
        if (strcmp(a->feat[i], target + 1) == 0) {
            a->feat_on[i] = target[0] == '*';
            pcall_new(msg_get(m, "Call-ID", 0))->local = 1;
            respond(m, from, 200, "application/media", "c=127.0.0.1 9\r\nm=audio PCMU\r\na=sendrecv\r\n");
            printf("pbx: %s feature %s %s\n", a->num, a->feat[i], a->feat_on[i] ? "on" : "off");
            fflush(stdout);
            notify_all("as-feature-event", a->num);
            return;
        }
    respond(m, from, 404, NULL, NULL);
}

static void forward(msg_t *m, const struct sockaddr_in *from)
{
    char user[64], via[32];
    addr_user(m->uri, user, sizeof user);
    account_t *a = account(user);
    int ack = strcmp(m->method, "ACK") == 0;
    if (!a || !a->registered) {
        if (!ack)
            respond(m, from, a ? 480 : 404, NULL, NULL);
        return;
    }
    const char *callid = msg_get(m, "Call-ID", 0);
    pcall_t *pc = callid ? pcall(callid) : NULL;
    if (strcmp(m->method, "INVITE") == 0 && !pc) {
        /* only audio sessions count as being on the phone */
        if (m->body && strstr(m->body, "m=audio")) {
            pc = pcall_new(callid);
            addr_user(msg_get(m, "From", 0), pc->a, sizeof pc->a);
            snprintf(pc->b, sizeof pc->b, "%s", user);
        }
        for (int i = 0; i < 64; i++)
            if (!trying[i].m) {
                trying[i].m = msg_response(m, 100);
                trying[i].to = *from;
                trying[i].callee = a->addr;
                trying[i].due = now_ms() + 15;
                break;
            }
    } else if (pc && (strcmp(m->method, "BYE") == 0 || strcmp(m->method, "CANCEL") == 0)) {
        if (pc->up) {
            account_t *x = account(pc->a), *y = account(pc->b);
            if (x && x->calls > 0) x->calls--;
            if (y && y->calls > 0) y->calls--;
            notify_all("presence", NULL);
        }
        pc->used = 0;
    }
    snprintf(via, sizeof via, "127.0.0.1:%d", sip_port);
    if (m->nh < MSG_MAXH) {
        memmove(&m->hn[1], &m->hn[0], m->nh * sizeof(char *));
        memmove(&m->hv[1], &m->hv[0], m->nh * sizeof(char *));
        m->hn[0] = strdup("Via");
        m->hv[0] = strdup(via);
        m->nh++;
    }
    for (int i = 0; i < 64; i++)
        if (trying[i].m && !trying[i].invite && strcmp(msg_get(trying[i].m, "Call-ID", 0), callid) == 0) {
            trying[i].invite = msg_dup(m);
            return;
        }
    send_to(&a->addr, m);
}

static void on_request(msg_t *m, const struct sockaddr_in *from)
{
    char target[64];
    addr_user(m->uri, target, sizeof target);
    const char *callid = msg_get(m, "Call-ID", 0);
    pcall_t *pc = callid ? pcall(callid) : NULL;
    if (strcmp(m->method, "REGISTER") == 0)
        on_register(m, from);
    else if (strcmp(m->method, "SUBSCRIBE") == 0)
        on_subscribe(m, from);
    else if (strcmp(m->method, "PUBLISH") == 0) {
        char user[64];
        addr_user(msg_get(m, "From", 0), user, sizeof user);
        account_t *a = account(user);
        if (!a) {
            respond(m, from, 404, NULL, NULL);
            return;
        }
        a->dnd = m->body && strstr(m->body, "dnd") != NULL;
        respond(m, from, 200, NULL, NULL);
        notify_all("presence", NULL);
    } else if (pc && pc->local) {
        if (strcmp(m->method, "ACK") != 0)
            respond(m, from, 200, NULL, NULL);
        if (strcmp(m->method, "BYE") == 0)
            pc->used = 0;
    } else if (strcmp(m->method, "INVITE") == 0 && (target[0] == '*' || target[0] == '#'))
        on_feature(m, from, target);
    else if (strcmp(m->method, "INVITE") == 0 && voicemail[0] && strcmp(target, voicemail) == 0) {
        pcall_new(callid ? callid : "")->local = 1;
        respond(m, from, 200, "application/media", "c=127.0.0.1 9\r\nm=audio PCMU\r\na=sendrecv\r\n");
        printf("pbx: voicemail answers a call\n");
        fflush(stdout);
    } else
        forward(m, from);
}

static void on_response(msg_t *m)
{
    struct sockaddr_in to;
    msg_del(m, "Via", 0);
    const char *next = msg_get(m, "Via", 0);
    if (!next || addr_resolve(next, &to, 5060) < 0)
        return;
    const char *callid = msg_get(m, "Call-ID", 0);
    pcall_t *pc = callid ? pcall(callid) : NULL;
    if (pc && strcmp(m->method, "INVITE") == 0 && m->code >= 200) {
        if (m->code < 300 && !pc->up) {
            account_t *x = account(pc->a), *y = account(pc->b);
            pc->up = 1;
            if (x) x->calls++;
            if (y) y->calls++;
            notify_all("presence", NULL);
        } else if (m->code >= 300 && !pc->up)
            pc->used = 0;
    }
    send_to(&to, m);
}

/* ---- CTI over HTTP ---- */
static int b64(char c)
{
    if (c >= 'A' && c <= 'Z') return c - 'A';
    if (c >= 'a' && c <= 'z') return c - 'a' + 26;
    if (c >= '0' && c <= '9') return c - '0' + 52;
    return c == '+' ? 62 : c == '/' ? 63 : -1;
}

static void b64_decode(const char *in, char *out, int max)
{
    int n = 0, bits = 0, val = 0;
    for (; *in && n < max - 1; in++) {
        int v = b64(*in);
        if (v < 0)
            break;
        val = (val << 6) | v;
        bits += 6;
        if (bits >= 8) {
            bits -= 8;
            out[n++] = (char)((val >> bits) & 0xff);
        }
    }
    out[n] = 0;
}

static void on_http(int lsock)
{
    char req[4096] = "", owner[64] = "", number[128] = "", cred[256] = "";
    int fd = accept(lsock, NULL, NULL), n = 0;
    if (fd < 0)
        return;
    while (n < (int)sizeof req - 1 && !strstr(req, "\r\n\r\n")) {
        struct pollfd pf = { fd, POLLIN, 0 };
        if (poll(&pf, 1, 2000) <= 0)
            break;
        int r = read(fd, req + n, sizeof req - 1 - n);
        if (r <= 0)
            break;
        n += r;
        req[n] = 0;
    }
    int code = 404;
    const char *text = "Not Found";
    if (sscanf(req, "POST /callcontroller/%63[^/]/%127s", owner, number) == 2) {
        account_t *a = account(owner);
        char *auth = strcasestr(req, "Authorization: Basic ");
        if (auth)
            b64_decode(auth + 21, cred, sizeof cred);
        char expect[160];
        if (a)
            snprintf(expect, sizeof expect, "%s:%s", a->num, a->pwd);
        if (!a)
            code = 404;
        else if (strcmp(cred, expect) != 0) {
            code = 401;
            text = "Unauthorized";
        } else {
            code = 200;
            text = "OK";
            printf("pbx: CTI call from %s to %s\n", owner, number);
            fflush(stdout);
        }
    }
    char resp[256];
    int len = snprintf(resp, sizeof resp, "HTTP/1.1 %d %s\r\n%sContent-Length: 0\r\nConnection: close\r\n\r\n", code,
                       text, code == 401 ? "WWW-Authenticate: Basic realm=\"cti\"\r\n" : "");
    if (write(fd, resp, len) < 0)
        perror("write");
    close(fd);
}

static void load_accounts(const char *path)
{
    char line[512];
    FILE *f = fopen(path, "r");
    if (!f) {
        perror(path);
        exit(1);
    }
    while (fgets(line, sizeof line, f) && nacc < 64) {
        char num[32], pwd[64], feats[256] = "";
        int vn = 0, vt = 0;
        if (line[0] == '#' || sscanf(line, "%31s", num) != 1)
            continue;
        if (strcmp(num, "voicemail") == 0) {
            sscanf(line, "%*s %31s", voicemail);
            continue;
        }
        if (sscanf(line, "%31s %63s %d %d %255s", num, pwd, &vn, &vt, feats) < 2)
            continue;
        account_t *a = &acc[nacc++];
        memset(a, 0, sizeof *a);
        snprintf(a->num, sizeof a->num, "%s", num);
        snprintf(a->pwd, sizeof a->pwd, "%s", pwd);
        a->vm_new = vn;
        a->vm_total = vt;
        for (char *t = strtok(feats, ","); t && a->nfeat < 16; t = strtok(NULL, ","))
            snprintf(a->feat[a->nfeat++], 16, "%s", t);
    }
    fclose(f);
}

int main(int argc, char **argv)
{
    static char buf[MSG_MAX + 1];
    if (argc != 4) {
        fprintf(stderr, "usage: %s <sip port> <http port> <accounts file>\n", argv[0]);
        return 2;
    }
    load_accounts(argv[3]);
    sip_port = atoi(argv[1]);
    struct sockaddr_in a = { 0 };
    a.sin_family = AF_INET;
    inet_pton(AF_INET, "127.0.0.1", &a.sin_addr);
    a.sin_port = htons(sip_port);
    sock = socket(AF_INET, SOCK_DGRAM, 0);
    int big = 1 << 20, one = 1;
    setsockopt(sock, SOL_SOCKET, SO_RCVBUF, &big, sizeof big);
    if (bind(sock, (struct sockaddr *)&a, sizeof a) < 0) {
        perror("sip port");
        return 1;
    }
    int hs = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(hs, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    a.sin_port = htons(atoi(argv[2]));
    if (bind(hs, (struct sockaddr *)&a, sizeof a) < 0 || listen(hs, 8) < 0) {
        perror("http port");
        return 1;
    }
    printf("pbx: %d accounts, sip 127.0.0.1:%d, cti http 127.0.0.1:%s\n", nacc, sip_port, argv[2]);
    fflush(stdout);
    for (;;) {
        struct pollfd pf[2] = { { sock, POLLIN, 0 }, { hs, POLLIN, 0 } };
        int ready = poll(pf, 2, 10);
        for (int i = 0; i < 64; i++)
            if (trying[i].m && trying[i].due <= now_ms()) {
                send_to(&trying[i].to, trying[i].m);
                if (trying[i].invite)
                    send_to(&trying[i].callee, trying[i].invite);
                msg_free(trying[i].m);
                msg_free(trying[i].invite);
                trying[i].m = trying[i].invite = NULL;
            }
        if (ready <= 0)
            continue;
        if (pf[1].revents & POLLIN)
            on_http(hs);
        if (pf[0].revents & POLLIN) {
            struct sockaddr_in from;
            socklen_t fl = sizeof from;
            int n = recvfrom(sock, buf, MSG_MAX, 0, (struct sockaddr *)&from, &fl);
            msg_t *m = n > 0 ? msg_parse(buf, n) : NULL;
            if (m && m->code)
                on_response(m);
            else if (m)
                on_request(m, &from);
            msg_free(m);
        }
    }
}
