/* Stand-in for the amsip VoIP engine (libamsip.so). Not real SIP and no real media: it carries the
 * plain text messages of msg.h between phones over loopback UDP, through the PBX stand-in, and
 * keeps the calls, registrations, subscriptions, sound cards, cameras, players and recordings in
 * plain state. Text and file media move directly between the two engines of a session. Every
 * request goes to the outbound proxy, else the proxy; one that is not on this machine's loopback
 * is never contacted and fails as unreachable. A request with no answer within 4 s gets 408. */
#include "msg.h"
#include <arpa/inet.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

/* ---- the engine's structures, as the C# wrapper lays them out ---- */
typedef struct {
    int type;
    char textinfo[256];
    void *external_reference, *request, *response, *ack;
    int tid, did, rid, cid, sid, nid, ss_status, ss_reason;
} am_event_t;

enum { REG_OK, REG_FAIL, CALL_INVITE, CALL_REINVITE, CALL_NOANSWER, CALL_PROCEEDING, CALL_RINGING,
       CALL_ANSWERED, CALL_REDIRECTED, CALL_REQFAIL, CALL_SRVFAIL, CALL_GLBFAIL, CALL_ACK,
       CALL_CANCELLED, CALL_MSG_NEW, CALL_MSG_PROC, CALL_MSG_ANSWERED, CALL_MSG_REDIR,
       CALL_MSG_REQFAIL, CALL_MSG_SRVFAIL, CALL_MSG_GLBFAIL, CALL_CLOSED, CALL_RELEASED,
       MESSAGE_NEW, MESSAGE_PROC, MESSAGE_ANSWERED, MESSAGE_REDIR, MESSAGE_REQFAIL,
       MESSAGE_SRVFAIL, MESSAGE_GLBFAIL, SUB_NOANSWER, SUB_PROC, SUB_ANSWERED, SUB_REDIR,
       SUB_REQFAIL, SUB_SRVFAIL, SUB_GLBFAIL, SUB_NOTIFY };

typedef struct { int card; char name[256]; unsigned capabilities; char driver_type[256]; } am_sndcard_t;
typedef struct { int card; char name[256]; unsigned capabilities; } am_camera_t;
typedef struct { int enable; char name[64]; int payload, freq, mode, vbr, cng, vad, dtx; } am_codec_info_t;
typedef struct { int ptime, maxptime, upload_bandwidth, download_bandwidth; } am_video_codec_attr_t;
typedef struct {
    float upload_rate, download_rate;
    int incoming_received, incoming_expected, incoming_packetloss, incoming_outoftime,
        incoming_notplayed, incoming_discarded, outgoing_sent;
    float incoming_average_jitter, rtcp_upload_rate, rtcp_download_rate, rtp_upload_rate,
        rtp_download_rate, other_upload_rate, other_download_rate, bad_download_rate;
    int reserved1, reserved2, reserved3, reserved4;
} am_bandwidth_stats_t;
typedef struct { char filename[1024]; int file_size, bytes_sent, bytes_received; } am_fileinfo_t;
typedef struct { int answer_code; char method[128], reason[1024], target[1024], from[1024], to[1024],
                 contact[1024], call_id[1024]; } am_messageinfo_t;
typedef struct { int index; char val[1024]; } am_header_t;
typedef struct { int index; int content_length; char content_type[1024]; char *attachment; } am_bodyinfo_t;
typedef struct { int size; char *utf8; } t140_block_t;
typedef void (*image_cb_t)(int conf_id, int pin, int width, int height, int format, int size, void *buffer);

enum { M_AUDIO = 1, M_VIDEO = 2, M_TEXT = 4, M_FTP = 8 };

/* ---- state ---- */
typedef struct text_block { char *data; int len; struct text_block *next; } text_block_t;

typedef struct call {
    int cid, did, outgoing, established, closed, cseq;
    char callid[64], local[512], remote[512], target[512], proxy[256];
    int media, offered, reject_video, video_on, local_hold;
    struct sockaddr_in peer; int has_peer;
    int inv_tid;         /* the incoming INVITE or re-INVITE waiting for an answer */
    int reinvite_tid;    /* our re-INVITE waiting for its answer */
    char referto[512];
    text_block_t *texts; char *last_text;
    char fname[1024], fshort[256], fpath[1024]; int fsize, fsent, frecv; FILE *fin, *fout;
    int fnext; long long fdue;   /* the next chunk to send, and when: about 800 kB/s */
    FILE *rec; long long rec_start;
    struct call *next;
} call_t;

typedef struct tr {
    int tid, incoming, cid, did, rid, sid, provisional, cseq;
    char method[32], callid[64];
    msg_t *req;
    struct sockaddr_in from;   /* where an incoming request came from */
    long long sent;
    struct tr *next;
} tr_t;

typedef struct reg {
    int rid, cseq, active;
    char identity[512], proxy[256], outbound[256], callid[64];
    struct reg *next;
} reg_t;

typedef struct sub {
    int sid, did, cseq;
    char callid[64], identity[512], url[512], proxy[256], evt[64], accept[128];
    struct sub *next;
} sub_t;

typedef struct ev { am_event_t e; struct ev *next; } ev_t;

static pthread_mutex_t lk = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t ev_cond = PTHREAD_COND_INITIALIZER;
static pthread_cond_t text_cond = PTHREAD_COND_INITIALIZER;
static int sock = -1, port, running, inited;
static pthread_t thr;
static int next_id = 1;
static char user_agent[128];
static call_t *calls;
static tr_t *trs;
static reg_t *regs;
static sub_t *subs;
static ev_t *ev_head, *ev_tail;
static char creds[16][3][128];
static int ncreds;
static char audio_codecs[16][64];
static int audio_enabled[16];
static char video_codecs[16][64];
static int video_enabled[16];
static am_video_codec_attr_t video_attr;
static int in_card, out_card, in_volume = 80, out_volume[2] = { 80, 80 }, in_mute, out_mute[2];
static int player_on[2];
static char player_file[2][1024];
static image_cb_t image_cb;
static int video_w = 320, video_h = 240, camera;
static int audio_options[15];

static long long now_ms(void)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return tv.tv_sec * 1000LL + tv.tv_usec / 1000;
}

static const char *s(const char *p) { return p ? p : ""; }

static void ev_push(int type, int tid, int did, int rid, int cid, int sid, const msg_t *req,
                    const msg_t *resp, const char *text)
{
    ev_t *e = calloc(1, sizeof(ev_t));
    e->e.type = type;
    e->e.tid = tid; e->e.did = did; e->e.rid = rid; e->e.cid = cid; e->e.sid = sid;
    e->e.request = msg_dup(req);
    e->e.response = msg_dup(resp);
    snprintf(e->e.textinfo, sizeof e->e.textinfo, "%s",
             text ? text : resp ? resp->reason : req ? req->method : "");
    if (ev_tail)
        ev_tail->next = e;
    else
        ev_head = e;
    ev_tail = e;
    pthread_cond_broadcast(&ev_cond);
}

static call_t *call_by(int cid, int did)
{
    for (call_t *c = calls; c; c = c->next)
        if (!c->closed && ((cid > 0 && c->cid == cid) || (did > 0 && c->did == did)))
            return c;
    return NULL;
}

static call_t *call_by_callid(const char *callid)
{
    for (call_t *c = calls; c; c = c->next)
        if (!c->closed && strcmp(c->callid, callid) == 0)
            return c;
    return NULL;
}

static tr_t *tr_by(int tid)
{
    for (tr_t *t = trs; t; t = t->next)
        if (t->tid == tid)
            return t;
    return NULL;
}

static void tr_remove(tr_t *x)
{
    for (tr_t **p = &trs; *p; p = &(*p)->next)
        if (*p == x) {
            *p = x->next;
            msg_free(x->req);
            free(x);
            return;
        }
}

static void call_close(call_t *c)
{
    c->closed = 1;
    if (c->fin) fclose(c->fin);
    if (c->fout) fclose(c->fout);
    c->fin = c->fout = NULL;
}

static void new_callid(char *out, int max)
{
    snprintf(out, max, "%d-%d-%lld@127.0.0.1", next_id++, port, now_ms());
}

static void contact_of(const char *identity, char *out, int max)
{
    char user[256];
    addr_user(identity, user, sizeof user);
    snprintf(out, max, "<sip:%s@127.0.0.1:%d>", user, port);
}

/* A request that opens a dialog or a registration: From, To, Call-ID, the next CSeq, Contact. */
static msg_t *new_request(const char *method, const char *uri, const char *from, const char *to,
                          const char *callid, int *cseq)
{
    char cs[48], contact[600];
    msg_t *m = msg_request(method, uri);
    msg_add(m, "From", from);
    msg_add(m, "To", to);
    msg_add(m, "Call-ID", callid);
    snprintf(cs, sizeof cs, "%d %s", ++*cseq, method);
    msg_add(m, "CSeq", cs);
    contact_of(from, contact, sizeof contact);
    msg_add(m, "Contact", contact);
    return m;
}

static int send_msg(const struct sockaddr_in *to, const msg_t *m)
{
    static char buf[MSG_MAX];
    int n = msg_build(m, buf, sizeof buf);
    if (n < 0 || sock < 0)
        return -1;
    return sendto(sock, buf, n, 0, (const struct sockaddr *)to, sizeof *to) < 0 ? -1 : 0;
}

/* Sends a request to the outbound proxy, else the proxy, and keeps it as a client transaction.
 * Returns the transaction id, or -1 when the proxy is not on loopback. */
static int send_request(msg_t *req, const char *proxy, const char *outbound, int cid, int did, int rid, int sid)
{
    struct sockaddr_in to;
    char via[64];
    const char *dest = outbound && *outbound ? outbound : proxy;
    if (!dest || addr_resolve(dest, &to, 5060) < 0) {
        msg_free(req);
        return -1;
    }
    snprintf(via, sizeof via, "127.0.0.1:%d", port);
    msg_del(req, "Via", 0);
    msg_add(req, "Via", via);
    msg_set(req, "User-Agent", user_agent);
    tr_t *t = calloc(1, sizeof(tr_t));
    t->tid = next_id++;
    t->cid = cid; t->did = did; t->rid = rid; t->sid = sid;
    t->cseq = msg_cseq(req);
    snprintf(t->method, sizeof t->method, "%s", req->method);
    snprintf(t->callid, sizeof t->callid, "%s", s(msg_get(req, "Call-ID", 0)));
    t->req = req;
    t->sent = now_ms();
    t->next = trs;
    trs = t;
    if (strcmp(req->method, "ACK") == 0) {
        send_msg(&to, req);
        tr_remove(t);
        return 0;
    }
    send_msg(&to, req);
    return t->tid;
}

/* ---- media description ---- */
static void media_body(call_t *c, int media, const char *direction, char *out, int max)
{
    int n = snprintf(out, max, "c=127.0.0.1 %d\r\n", port);
    if (media & M_AUDIO) {
        n += snprintf(out + n, max - n, "m=audio");
        for (int i = 0; i < 16; i++)
            if (audio_codecs[i][0] && audio_enabled[i])
                n += snprintf(out + n, max - n, " %s", audio_codecs[i]);
        n += snprintf(out + n, max - n, "\r\n");
    }
    if (media & M_VIDEO) {
        n += snprintf(out + n, max - n, "m=video");
        for (int i = 0; i < 16; i++)
            if (video_codecs[i][0] && video_enabled[i])
                n += snprintf(out + n, max - n, " %s", video_codecs[i]);
        n += snprintf(out + n, max - n, " b=%d\r\n", video_attr.upload_bandwidth);
    }
    if (media & M_TEXT)
        n += snprintf(out + n, max - n, "m=text t140\r\n");
    if (media & M_FTP)
        n += snprintf(out + n, max - n, "m=udpftp\r\n");
    snprintf(out + n, max - n, "a=%s\r\n", direction);
    (void)c;
}

static int media_of(const msg_t *m, struct sockaddr_in *peer, int *has_peer)
{
    int media = 0;
    const char *b = m->body ? m->body : "";
    if (strstr(b, "m=audio")) media |= M_AUDIO;
    if (strstr(b, "m=video")) media |= M_VIDEO;
    if (strstr(b, "m=text")) media |= M_TEXT;
    if (strstr(b, "m=udpftp")) media |= M_FTP;
    const char *cl = strstr(b, "c=");
    if (cl && peer) {
        char host[64];
        int p;
        if (sscanf(cl, "c=%63s %d", host, &p) == 2) {
            memset(peer, 0, sizeof *peer);
            peer->sin_family = AF_INET;
            peer->sin_port = htons(p);
            inet_pton(AF_INET, host, &peer->sin_addr);
            *has_peer = 1;
        }
    }
    return media;
}

static msg_t *dialog_request(call_t *c, const char *method)
{
    return new_request(method, c->target, c->local, c->remote, c->callid, &c->cseq);
}

static void send_media(call_t *c, const char *kind, const char *extra_name, const char *extra,
                       const char *data, int len)
{
    if (!c->has_peer)
        return;
    msg_t *m = msg_request("MEDIA", c->callid);
    msg_add(m, "Kind", kind);
    if (extra_name)
        msg_add(m, extra_name, extra);
    msg_body(m, NULL, data, len);
    send_msg(&c->peer, m);
    msg_free(m);
}

/* ---- recording: 8 kHz 16-bit mono PCM, as long as the recording lasted ---- */
static void wav_header(FILE *f, int data)
{
    unsigned char h[44] = { 'R','I','F','F',0,0,0,0,'W','A','V','E','f','m','t',' ',16,0,0,0,1,0,1,0,
                            0x40,0x1f,0,0,0x80,0x3e,0,0,2,0,16,0,'d','a','t','a',0,0,0,0 };
    int riff = data + 36;
    memcpy(h + 4, &riff, 4);
    memcpy(h + 40, &data, 4);
    fseek(f, 0, SEEK_SET);
    fwrite(h, 1, 44, f);
}

static void record_stop(call_t *c)
{
    if (!c->rec)
        return;
    long long ms = now_ms() - c->rec_start;
    int samples = (int)(ms * 8);
    short zero[800] = { 0 };
    fseek(c->rec, 44, SEEK_SET);
    for (int left = samples; left > 0; left -= 800)
        fwrite(zero, 2, left < 800 ? left : 800, c->rec);
    wav_header(c->rec, samples * 2);
    fclose(c->rec);
    c->rec = NULL;
}

/* ---- incoming messages ---- */
static void respond(const msg_t *req, const struct sockaddr_in *from, int code, const char *ctype,
                    const char *body)
{
    msg_t *r = msg_response(req, code);
    if (body)
        msg_body(r, ctype, body, (int)strlen(body));
    send_msg(from, r);
    msg_free(r);
}

static tr_t *server_tr(const msg_t *req, const struct sockaddr_in *from, call_t *c)
{
    tr_t *t = calloc(1, sizeof(tr_t));
    t->tid = next_id++;
    t->incoming = 1;
    t->req = msg_dup(req);
    t->from = *from;
    t->cid = c ? c->cid : 0;
    t->did = c ? c->did : 0;
    snprintf(t->method, sizeof t->method, "%s", req->method);
    t->next = trs;
    trs = t;
    return t;
}

static void on_media(const msg_t *m)
{
    call_t *c = call_by_callid(m->uri);
    const char *kind = s(msg_get(m, "Kind", 0));
    if (!c)
        return;
    if (strcmp(kind, "text") == 0) {
        text_block_t *b = calloc(1, sizeof *b), **p = &c->texts;
        b->data = malloc(m->blen + 1);
        memcpy(b->data, m->body, m->blen);
        b->data[m->blen] = 0;
        b->len = m->blen;
        while (*p)
            p = &(*p)->next;
        *p = b;
        pthread_cond_broadcast(&text_cond);
    } else if (strcmp(kind, "fileinfo") == 0) {
        snprintf(c->fname, sizeof c->fname, "%.*s", m->blen, m->body);
        c->fsize = atoi(s(msg_get(m, "Size", 0)));
    } else if (strcmp(kind, "fileready") == 0 || strcmp(kind, "fileack") == 0) {
        int off = atoi(s(msg_get(m, "Offset", 0)));
        if (!c->fin)
            return;
        if (off > c->fsent)
            c->fsent = off;
        c->fnext = off;
        c->fdue = now_ms() + 10;
    } else if (strcmp(kind, "chunk") == 0) {
        int off = atoi(s(msg_get(m, "Offset", 0)));
        if (!c->fout || off != c->frecv)
            return;
        fwrite(m->body, 1, m->blen, c->fout);
        fflush(c->fout);
        c->frecv += m->blen;
        char o[32];
        snprintf(o, sizeof o, "%d", c->frecv);
        send_media(c, "fileack", "Offset", o, "", 0);
        if (c->frecv >= c->fsize) {
            fclose(c->fout);
            c->fout = NULL;
        }
    }
}

static void on_request(msg_t *m, const struct sockaddr_in *from)
{
    const char *callid = s(msg_get(m, "Call-ID", 0));
    call_t *c = call_by_callid(callid);

    if (strcmp(m->method, "INVITE") == 0) {
        /* an INVITE inside a dialog this engine has ended: no such call, and nothing to tell */
        for (call_t *e = calls; !c && e; e = e->next)
            if (strcmp(e->callid, callid) == 0) {
                respond(m, from, 481, NULL, NULL);
                return;
            }
        if (!c) {
            c = calloc(1, sizeof(call_t));
            c->cid = next_id++;
            c->did = next_id++;
            snprintf(c->callid, sizeof c->callid, "%s", callid);
            snprintf(c->local, sizeof c->local, "%s", s(msg_get(m, "To", 0)));
            snprintf(c->remote, sizeof c->remote, "%s", s(msg_get(m, "From", 0)));
            snprintf(c->target, sizeof c->target, "%s", s(msg_get(m, "From", 0)));
            snprintf(c->proxy, sizeof c->proxy, "%s:%d", inet_ntoa(from->sin_addr), ntohs(from->sin_port));
            c->cseq = 1000;
            c->offered = media_of(m, &c->peer, &c->has_peer);
            c->next = calls;
            calls = c;
            for (const char *line = m->body ? strstr(m->body, "m=") : NULL; line; line = strstr(line + 2, "\nm="))
                fprintf(stderr, "amsip stand-in: offered %.*s\n", (int)strcspn(line + (*line == '\n'), "\r\n"), line + (*line == '\n'));
            tr_t *t = server_tr(m, from, c);
            c->inv_tid = t->tid;
            ev_push(CALL_INVITE, t->tid, c->did, 0, c->cid, 0, m, NULL, NULL);
        } else {
            tr_t *t = server_tr(m, from, c);
            c->inv_tid = t->tid;
            c->offered = media_of(m, &c->peer, &c->has_peer);
            ev_push(CALL_REINVITE, t->tid, c->did, 0, c->cid, 0, m, NULL, NULL);
        }
        return;
    }
    if (strcmp(m->method, "ACK") == 0) {
        if (c)
            ev_push(CALL_ACK, 0, c->did, 0, c->cid, 0, m, NULL, NULL);
        return;
    }
    if (strcmp(m->method, "CANCEL") == 0) {
        respond(m, from, c ? 200 : 481, NULL, NULL);
        if (c && !c->established) {
            tr_t *t = tr_by(c->inv_tid);
            if (t) {
                respond(t->req, &t->from, 487, NULL, NULL);
                tr_remove(t);
            }
            ev_push(CALL_CANCELLED, 0, c->did, 0, c->cid, 0, m, NULL, NULL);
            call_close(c);
        }
        return;
    }
    if (strcmp(m->method, "BYE") == 0) {
        respond(m, from, c ? 200 : 481, NULL, NULL);
        if (c) {
            record_stop(c);
            ev_push(CALL_CLOSED, 0, c->did, 0, c->cid, 0, m, NULL, NULL);
            call_close(c);
        }
        return;
    }
    if (strcmp(m->method, "NOTIFY") == 0) {
        for (sub_t *sb = subs; sb; sb = sb->next)
            if (strcmp(sb->callid, callid) == 0) {
                tr_t *t = server_tr(m, from, NULL);
                respond(m, from, 200, NULL, NULL);
                ev_push(SUB_NOTIFY, t->tid, sb->did, 0, 0, sb->sid, m, NULL, NULL);
                tr_remove(t);
                return;
            }
    }
    if (c) {
        /* REFER, INFO, NOTIFY, MESSAGE in a call: answered by the application */
        tr_t *t = server_tr(m, from, c);
        if (strcmp(m->method, "REFER") == 0)
            snprintf(c->referto, sizeof c->referto, "%s", s(msg_get(m, "Refer-To", 0)));
        ev_push(CALL_MSG_NEW, t->tid, c->did, 0, c->cid, 0, m, NULL, NULL);
        return;
    }
    if (strcmp(m->method, "MESSAGE") == 0) {
        tr_t *t = server_tr(m, from, NULL);
        ev_push(MESSAGE_NEW, t->tid, 0, 0, 0, 0, m, NULL, NULL);
        return;
    }
    respond(m, from, 481, NULL, NULL);
}

static int class_event(int code, int base4xx)
{
    return code < 500 ? base4xx : code < 600 ? base4xx + 1 : base4xx + 2;
}

static void on_response(msg_t *m, tr_t *t)
{
    int code = m->code;
    if (code < 200)
        t->provisional = 1;
    if (strcmp(t->method, "REGISTER") == 0) {
        if (code >= 200)
            ev_push(code < 300 ? REG_OK : REG_FAIL, 0, 0, t->rid, 0, 0, t->req, m, NULL);
    } else if (strcmp(t->method, "INVITE") == 0) {
        call_t *c = call_by(t->cid, 0);
        if (!c) {
            if (code >= 200) tr_remove(t);
            return;
        }
        if (code < 200) {
            ev_push(code == 100 ? CALL_PROCEEDING : CALL_RINGING, 0, c->did, 0, c->cid, 0, t->req, m, NULL);
            return;
        }
        if (code < 300) {
            msg_t *ack = dialog_request(c, "ACK");
            char cs[32];
            snprintf(cs, sizeof cs, "%d ACK", t->cseq);
            msg_set(ack, "CSeq", cs);
            c->cseq--;
            int reinvite = c->established;
            c->established = 1;
            int answered = media_of(m, &c->peer, &c->has_peer);
            c->video_on = (c->media & M_VIDEO) && (answered & M_VIDEO);
            if (reinvite)
                c->reinvite_tid = 0;
            send_request(ack, c->proxy, NULL, c->cid, c->did, 0, 0);
            ev_push(CALL_ANSWERED, t->tid, c->did, 0, c->cid, 0, t->req, m, NULL);
        } else if (c->established) {
            c->reinvite_tid = 0;
            ev_push(class_event(code, CALL_MSG_REQFAIL), t->tid, c->did, 0, c->cid, 0, t->req, m, NULL);
        } else {
            ev_push(code < 400 ? CALL_REDIRECTED : class_event(code, CALL_REQFAIL), t->tid, c->did, 0,
                    c->cid, 0, t->req, m, NULL);
            call_close(c);
        }
    } else if (strcmp(t->method, "SUBSCRIBE") == 0) {
        for (sub_t *sb = subs; sb; sb = sb->next)
            if (sb->sid == t->sid && code >= 200)
                ev_push(code < 300 ? SUB_ANSWERED : class_event(code, SUB_REQFAIL), t->tid, sb->did, 0, 0,
                        sb->sid, t->req, m, NULL);
    } else if (strcmp(t->method, "PUBLISH") == 0 || strcmp(t->method, "MESSAGE") == 0) {
        if (code >= 200)
            ev_push(code < 300 ? MESSAGE_ANSWERED : class_event(code, MESSAGE_REQFAIL), t->tid, 0, 0, 0, 0,
                    t->req, m, NULL);
    } else if (strcmp(t->method, "BYE") != 0 && strcmp(t->method, "CANCEL") != 0) {
        if (code >= 200)
            ev_push(code < 300 ? CALL_MSG_ANSWERED : class_event(code, CALL_MSG_REQFAIL), t->tid, t->did, 0,
                    t->cid, 0, t->req, m, NULL);
    }
    if (code >= 200)
        tr_remove(t);
}

static int file_chunks(void)
{
    static char chunk[8192];
    int active = 0;
    for (call_t *c = calls; c; c = c->next) {
        if (c->closed || !c->fin || c->fnext < 0)
            continue;
        active = 1;
        if (c->fdue > now_ms())
            continue;
        fseek(c->fin, c->fnext, SEEK_SET);
        int n = (int)fread(chunk, 1, sizeof chunk, c->fin);
        if (n > 0) {
            char o[32];
            snprintf(o, sizeof o, "%d", c->fnext);
            send_media(c, "chunk", "Offset", o, chunk, n);
        }
        c->fnext = -1;
    }
    return active;
}

static void timers(void)
{
    long long now = now_ms();
    for (tr_t *t = trs, *next; t; t = next) {
        next = t->next;
        if (t->incoming || t->provisional || now - t->sent < 4000)
            continue;
        msg_t *r = msg_response(t->req, 408);
        on_response(r, t);
        msg_free(r);
    }
}

static void video_frames(void)
{
    static long long last;
    static unsigned char *frame;
    static int frame_size;
    long long now = now_ms();
    int on = 0;
    if (!image_cb || now - last < 200)
        return;
    for (call_t *c = calls; c; c = c->next)
        if (!c->closed && c->established && c->video_on)
            on = 1;
    if (!on)
        return;
    last = now;
    int size = video_w * video_h * 3 / 2;
    if (size != frame_size) {
        frame = realloc(frame, size);
        frame_size = size;
    }
    memset(frame, (int)(now / 200) & 0xff, video_w * video_h);
    memset(frame + video_w * video_h, 128, size - video_w * video_h);
    image_cb_t cb = image_cb;
    int w = video_w, h = video_h;
    pthread_mutex_unlock(&lk);
    cb(0, 0, w, h, 2, size, frame);
    pthread_mutex_lock(&lk);
}

static void *net_loop(void *arg)
{
    static char buf[MSG_MAX + 1];
    (void)arg;
    int sending = 0;
    while (running) {
        struct pollfd pf = { sock, POLLIN, 0 };
        int r = poll(&pf, 1, sending ? 1 : 50);
        pthread_mutex_lock(&lk);
        if (r > 0) {
            struct sockaddr_in from;
            socklen_t fl = sizeof from;
            int n = recvfrom(sock, buf, MSG_MAX, 0, (struct sockaddr *)&from, &fl);
            msg_t *m = n > 0 ? msg_parse(buf, n) : NULL;
            if (m && !m->code && strcmp(m->method, "MEDIA") == 0)
                on_media(m);
            else if (m && !m->code)
                on_request(m, &from);
            else if (m) {
                const char *callid = s(msg_get(m, "Call-ID", 0));
                for (tr_t *t = trs; t; t = t->next)
                    if (!t->incoming && t->cseq == msg_cseq(m) && strcmp(t->callid, callid) == 0 &&
                        strcmp(t->method, m->method) == 0) {
                        on_response(m, t);
                        break;
                    }
            }
            msg_free(m);
        }
        timers();
        sending = file_chunks();
        video_frames();
        pthread_mutex_unlock(&lk);
    }
    return NULL;
}

/* ---- API: init, options, network ---- */
int am_init(const char *ua, int debug)
{
    (void)debug;
    pthread_mutex_lock(&lk);
    snprintf(user_agent, sizeof user_agent, "%s", s(ua));
    inited = 1;
    static const char *codecs[] = { "PCMU", "PCMA", "G722", "opus" };
    for (int i = 0; i < 4; i++) {
        snprintf(audio_codecs[i], 64, "%s", codecs[i]);
        audio_enabled[i] = 1;
    }
    snprintf(video_codecs[0], 64, "H264");
    video_enabled[0] = 1;
    pthread_mutex_unlock(&lk);
    return 0;
}

int am_quit(void)
{
    pthread_mutex_lock(&lk);
    int was = running;
    running = 0;
    pthread_mutex_unlock(&lk);
    if (was)
        pthread_join(thr, NULL);
    pthread_mutex_lock(&lk);
    if (sock >= 0)
        close(sock);
    sock = -1;
    for (call_t *c = calls; c; c = c->next)
        if (!c->closed) {
            record_stop(c);
            call_close(c);
        }
    while (trs)
        tr_remove(trs);
    for (reg_t *r = regs; r; r = r->next)
        r->active = 0;
    subs = NULL;
    image_cb = NULL;
    inited = 0;
    pthread_mutex_unlock(&lk);
    return 0;
}

int am_reset(const char *ua, int debug)
{
    am_quit();
    return am_init(ua, debug);
}

int am_option_load_plugins(const char *dir) { (void)dir; return 0; }
int am_option_set_option(int opt, void *arg) { (void)opt; (void)arg; return 0; }

/* Audio options are kept by their number: the rate (5000), noise reduction (5004), the echo
 * cancellers (5008, 5014); the value kept is the first int of the argument. */
int am_option_conference_set_audio_option(int conf, int opt, void *arg)
{
    (void)conf;
    if (opt < 5000 || opt > 5014 || !arg)
        return -1;
    pthread_mutex_lock(&lk);
    audio_options[opt - 5000] = *(int *)arg;
    pthread_mutex_unlock(&lk);
    fprintf(stderr, "amsip stand-in: audio option %d = %d\n", opt, *(int *)arg);
    return 0;
}

/* 6000: the video setup (camera, preferred input size); 6001: the image callback. */
typedef struct { int enabled, screen_width, screen_height, bg_r, bg_g, bg_b, camera, input_width,
                 input_height, display_mode, callback_format; } video_setup_t;

int am_option_conference_set_video_option(int conf, int opt, void *arg)
{
    (void)conf;
    pthread_mutex_lock(&lk);
    if (opt == 6001)
        image_cb = (image_cb_t)arg;
    else if (opt == 6000 && arg) {
        video_setup_t *v = arg;
        if (v->input_width > 0 && v->input_height > 0 && (v->camera != camera || v->input_width != video_w || v->input_height != video_h))
            fprintf(stderr, "amsip stand-in: camera %d, %dx%d\n", v->camera, v->input_width, v->input_height);
        camera = v->camera;
        if (v->input_width > 0 && v->input_height > 0) {
            video_w = v->input_width;
            video_h = v->input_height;
        }
    }
    pthread_mutex_unlock(&lk);
    return 0;
}

int am_option_set_password_for_username(const char *from_user, const char *realm, const char *login, const char *pwd)
{
    (void)realm;
    pthread_mutex_lock(&lk);
    int i = 0;
    while (i < ncreds && strcmp(creds[i][0], s(from_user)) != 0)
        i++;
    if (i == 16) {
        pthread_mutex_unlock(&lk);
        return -1;
    }
    snprintf(creds[i][0], 128, "%s", s(from_user));
    snprintf(creds[i][1], 128, "%s", s(login));
    snprintf(creds[i][2], 128, "%s", s(pwd));
    if (i == ncreds)
        ncreds++;
    pthread_mutex_unlock(&lk);
    return 0;
}

int am_network_start(const char *transport, int p)
{
    (void)transport;
    pthread_mutex_lock(&lk);
    if (running) {
        pthread_mutex_unlock(&lk);
        return 0;
    }
    sock = socket(AF_INET, SOCK_DGRAM, 0);
    struct sockaddr_in a = { 0 };
    a.sin_family = AF_INET;
    a.sin_port = htons(p);
    inet_pton(AF_INET, "127.0.0.1", &a.sin_addr);
    int big = 1 << 20;
    setsockopt(sock, SOL_SOCKET, SO_RCVBUF, &big, sizeof big);
    if (bind(sock, (struct sockaddr *)&a, sizeof a) < 0) {
        close(sock);
        sock = -1;
        pthread_mutex_unlock(&lk);
        return -1;
    }
    socklen_t al = sizeof a;
    getsockname(sock, (struct sockaddr *)&a, &al);
    port = ntohs(a.sin_port);
    running = 1;
    pthread_create(&thr, NULL, net_loop, NULL);
    pthread_mutex_unlock(&lk);
    return 0;
}

/* ---- API: events ---- */
int am_event_get(am_event_t *e)
{
    pthread_mutex_lock(&lk);
    if (!ev_head) {
        struct timespec ts;
        clock_gettime(CLOCK_REALTIME, &ts);
        ts.tv_nsec += 20 * 1000000;
        if (ts.tv_nsec >= 1000000000) { ts.tv_sec++; ts.tv_nsec -= 1000000000; }
        pthread_cond_timedwait(&ev_cond, &lk, &ts);
    }
    ev_t *x = ev_head;
    if (!x) {
        pthread_mutex_unlock(&lk);
        return -50;
    }
    ev_head = x->next;
    if (!ev_head)
        ev_tail = NULL;
    pthread_mutex_unlock(&lk);
    *e = x->e;
    free(x);
    return 0;
}

int am_event_release(am_event_t *e)
{
    msg_free(e->request);
    msg_free(e->response);
    e->request = e->response = NULL;
    return 0;
}

/* ---- API: messages ---- */
int am_message_get_messageinfo(msg_t *m, am_messageinfo_t *v)
{
    if (!m)
        return -1;
    memset(v, 0, sizeof *v);
    v->answer_code = m->code;
    snprintf(v->method, sizeof v->method, "%s", m->method);
    snprintf(v->reason, sizeof v->reason, "%s", m->reason);
    snprintf(v->target, sizeof v->target, "%s", m->uri);
    snprintf(v->from, sizeof v->from, "%s", s(msg_get(m, "From", 0)));
    snprintf(v->to, sizeof v->to, "%s", s(msg_get(m, "To", 0)));
    snprintf(v->contact, sizeof v->contact, "%s", s(msg_get(m, "Contact", 0)));
    snprintf(v->call_id, sizeof v->call_id, "%s", s(msg_get(m, "Call-ID", 0)));
    return 0;
}

int am_message_get_header(msg_t *m, const char *name, am_header_t *h)
{
    const char *v = m ? msg_get(m, name, h->index) : NULL;
    if (!v)
        return -1;
    snprintf(h->val, sizeof h->val, "%s", v);
    return 0;
}

int am_message_set_header(msg_t *m, const char *name, const char *val)
{
    if (!m || !name)
        return -1;
    msg_set(m, name, val);
    return 0;
}

int am_message_get_bodyinfo(msg_t *m, int index, am_bodyinfo_t *b)
{
    if (!m || index != 0 || m->blen == 0)
        return -1;
    b->index = 0;
    b->content_length = m->blen;
    snprintf(b->content_type, sizeof b->content_type, "%s", s(msg_get(m, "Content-Type", 0)));
    b->attachment = malloc(m->blen + 1);
    memcpy(b->attachment, m->body, m->blen);
    b->attachment[m->blen] = 0;
    return 0;
}

int am_message_release_bodyinfo(am_bodyinfo_t *b)
{
    free(b->attachment);
    b->attachment = NULL;
    return 0;
}

int am_message_add_header_to_uri(const char *uri, const char *name, const char *val, char *dest, unsigned size)
{
    char plain[1024], esc[1024];
    const char *u = s(uri), *lt = strchr(u, '<');
    if (lt) {
        const char *gt = strchr(lt, '>');
        snprintf(plain, sizeof plain, "%.*s", gt ? (int)(gt - lt - 1) : (int)strlen(lt + 1), lt + 1);
    } else
        snprintf(plain, sizeof plain, "%s", u);
    int n = 0;
    for (const char *p = s(val); *p && n < (int)sizeof esc - 4; p++) {
        if (*p == ';' || *p == '=' || *p == '@' || *p == '%' || *p == '?' || *p == '&')
            n += snprintf(esc + n, sizeof esc - n, "%%%02X", (unsigned char)*p);
        else
            esc[n++] = *p;
    }
    esc[n] = 0;
    snprintf(dest, size, "<%s?%s=%s>", plain, s(name), esc);
    return 0;
}

int am_message_answer(int tid, int code)
{
    pthread_mutex_lock(&lk);
    tr_t *t = tr_by(tid);
    if (t && t->incoming) {
        respond(t->req, &t->from, code, NULL, NULL);
        tr_remove(t);
    }
    pthread_mutex_unlock(&lk);
    return t ? 0 : -1;
}

/* ---- API: registration ---- */
static int register_send(reg_t *r, int expires)
{
    char exp[16], auth[300];
    char user[256];
    msg_t *m = new_request("REGISTER", r->proxy, r->identity, r->identity, r->callid, &r->cseq);
    snprintf(exp, sizeof exp, "%d", expires);
    msg_add(m, "Expires", exp);
    addr_user(r->identity, user, sizeof user);
    for (int i = 0; i < ncreds; i++)
        if (strcmp(creds[i][0], user) == 0 || i == ncreds - 1) {
            snprintf(auth, sizeof auth, "%s %s", creds[i][1], creds[i][2]);
            msg_add(m, "Authorization", auth);
            break;
        }
    int tid = send_request(m, r->proxy, r->outbound, 0, 0, r->rid, 0);
    if (tid < 0)
        ev_push(REG_FAIL, 0, 0, r->rid, 0, 0, NULL, NULL, "unreachable");
    return tid;
}

int am_register_start(const char *identity, const char *proxy, const char *outbound, int expires)
{
    pthread_mutex_lock(&lk);
    reg_t *r = calloc(1, sizeof(reg_t));
    r->rid = next_id++;
    snprintf(r->identity, sizeof r->identity, "%s", s(identity));
    snprintf(r->proxy, sizeof r->proxy, "%s", s(proxy));
    snprintf(r->outbound, sizeof r->outbound, "%s", s(outbound));
    new_callid(r->callid, sizeof r->callid);
    r->active = 1;
    r->next = regs;
    regs = r;
    register_send(r, expires);
    pthread_mutex_unlock(&lk);
    return r->rid;
}

static reg_t *reg_by(int rid)
{
    for (reg_t *r = regs; r; r = r->next)
        if (r->rid == rid)
            return r;
    return NULL;
}

int am_register_refresh(int rid, int expires)
{
    pthread_mutex_lock(&lk);
    reg_t *r = reg_by(rid);
    if (r)
        register_send(r, expires);
    pthread_mutex_unlock(&lk);
    return r ? 0 : -1;
}

int am_register_stop(int rid)
{
    return am_register_refresh(rid, 0);
}

int am_register_remove(int rid)
{
    pthread_mutex_lock(&lk);
    reg_t *r = reg_by(rid);
    if (r)
        r->active = 0;
    pthread_mutex_unlock(&lk);
    return r ? 0 : -1;
}

/* ---- API: sessions ---- */
static int session_start(const char *identity, const char *url, const char *proxy, const char *outbound, int media)
{
    char body[1024], target[1024];
    pthread_mutex_lock(&lk);
    call_t *c = calloc(1, sizeof(call_t));
    c->cid = next_id++;
    c->did = next_id++;
    c->outgoing = 1;
    c->media = media;
    new_callid(c->callid, sizeof c->callid);
    snprintf(c->local, sizeof c->local, "%s", s(identity));
    /* headers carried in the address (sip:u@h?Replaces=...) become headers of the INVITE */
    snprintf(target, sizeof target, "%s", s(url));
    char *q = strchr(target, '?');
    char replaces[512] = "";
    if (q) {
        *q = 0;
        char *v = strchr(q + 1, '=');
        int n = 0;
        for (char *p = v ? v + 1 : q + 1; *p && *p != '>' && n < 510; p++) {
            if (*p == '%' && p[1] && p[2]) {
                char hex[3] = { p[1], p[2], 0 };
                replaces[n++] = (char)strtol(hex, NULL, 16);
                p += 2;
            } else
                replaces[n++] = *p;
        }
        replaces[n] = 0;
    }
    char *lt = strchr(target, '<');
    if (lt)
        memmove(target, lt + 1, strlen(lt));
    target[strcspn(target, ">")] = 0;
    snprintf(c->remote, sizeof c->remote, "%s", target);
    snprintf(c->target, sizeof c->target, "%s", target);
    snprintf(c->proxy, sizeof c->proxy, "%s", outbound && *outbound ? outbound : s(proxy));
    c->next = calls;
    calls = c;
    msg_t *m = new_request("INVITE", target, c->local, target, c->callid, &c->cseq);
    if (replaces[0])
        msg_add(m, "Replaces", replaces);
    media_body(c, media, "sendrecv", body, sizeof body);
    msg_body(m, "application/media", body, (int)strlen(body));
    int cid = c->cid;
    if (send_request(m, proxy, outbound, c->cid, c->did, 0, 0) < 0) {
        ev_push(CALL_REQFAIL, 0, c->did, 0, c->cid, 0, NULL, NULL, "unreachable");
        call_close(c);
    }
    pthread_mutex_unlock(&lk);
    return cid;
}

int am_session_start(const char *identity, const char *url, const char *proxy, const char *outbound)
{
    return session_start(identity, url, proxy, outbound, M_AUDIO);
}

int am_session_start_with_video(const char *identity, const char *url, const char *proxy, const char *outbound)
{
    return session_start(identity, url, proxy, outbound, M_AUDIO | M_VIDEO);
}

int am_session_start_media(const char *identity, const char *url, const char *proxy, const char *route, int *types)
{
    int media = 0;
    for (int i = 0; types && types[i]; i++)
        media |= types[i] == 1 ? M_AUDIO : types[i] == 2 ? M_VIDEO : types[i] == 3 ? M_TEXT : M_FTP;
    return session_start(identity, url, proxy, route, media);
}

static int answer(int tid, int did, int code, int sdp, int audio, int video)
{
    char body[1024];
    pthread_mutex_lock(&lk);
    tr_t *t = tr_by(tid);
    call_t *c = call_by(0, did);
    if (!t || !t->incoming || !c) {
        pthread_mutex_unlock(&lk);
        return -1;
    }
    msg_t *r = msg_response(t->req, code);
    char contact[600];
    contact_of(c->local, contact, sizeof contact);
    msg_add(r, "Contact", contact);
    if (code >= 200 && code < 300 && strcmp(t->method, "INVITE") == 0) {
        int media = c->offered;
        if (!audio) media &= ~M_AUDIO;
        if (!video || c->reject_video) media &= ~M_VIDEO;
        const char *b = t->req->body ? t->req->body : "";
        const char *dir = strstr(b, "a=sendonly") ? "recvonly" : strstr(b, "a=inactive") ? "inactive"
                          : c->local_hold ? "sendonly" : "sendrecv";
        c->media = media;
        c->video_on = (media & M_VIDEO) != 0;
        c->established = 1;
        if (sdp) {
            media_body(c, media, dir, body, sizeof body);
            msg_body(r, "application/media", body, (int)strlen(body));
        }
    }
    send_msg(&t->from, r);
    msg_free(r);
    if (code >= 200) {
        if (code >= 300 && !c->established)
            call_close(c);
        tr_remove(t);
        if (c->inv_tid == tid)
            c->inv_tid = 0;
    }
    pthread_mutex_unlock(&lk);
    return 0;
}

int am_session_answer(int tid, int did, int code, int sdp) { return answer(tid, did, code, sdp, 1, 1); }
int am_session_answer_with_video(int tid, int did, int code, int audio, int video) { return answer(tid, did, code, 1, audio, video); }
int am_session_answer_request(int tid, int did, int code) { return answer(tid, did, code, 0, 1, 1); }

int am_session_stop(int cid, int did, int code)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(cid, did);
    if (!c) {
        pthread_mutex_unlock(&lk);
        return -1;
    }
    record_stop(c);
    tr_t *t = c->inv_tid ? tr_by(c->inv_tid) : NULL;
    if (t && !c->established) {
        respond(t->req, &t->from, code >= 300 ? code : 603, NULL, NULL);
        tr_remove(t);
    } else if (!c->established) {
        for (tr_t *o = trs; o; o = o->next)
            if (!o->incoming && o->cid == c->cid && strcmp(o->method, "INVITE") == 0) {
                msg_t *cancel = msg_dup(o->req);
                snprintf(cancel->method, sizeof cancel->method, "CANCEL");
                char cs[32];
                snprintf(cs, sizeof cs, "%d CANCEL", o->cseq);
                msg_set(cancel, "CSeq", cs);
                msg_body(cancel, NULL, "", 0);
                msg_del(cancel, "Content-Type", 0);
                send_request(cancel, c->proxy, NULL, c->cid, c->did, 0, 0);
                break;
            }
    } else
        send_request(dialog_request(c, "BYE"), c->proxy, NULL, c->cid, c->did, 0, 0);
    ev_push(CALL_RELEASED, 0, c->did, 0, c->cid, 0, NULL, NULL, "released");
    call_close(c);
    pthread_mutex_unlock(&lk);
    return 0;
}

/* A re-INVITE with the call's media; -3 while another one waits for its answer. */
static int reinvite(int did, int media, const char *dir)
{
    char body[1024];
    pthread_mutex_lock(&lk);
    call_t *c = call_by(0, did);
    if (!c || !c->established) {
        pthread_mutex_unlock(&lk);
        return -1;
    }
    if (c->reinvite_tid || c->inv_tid) {
        pthread_mutex_unlock(&lk);
        return -3;
    }
    c->media = media;
    msg_t *m = dialog_request(c, "INVITE");
    media_body(c, media, dir, body, sizeof body);
    msg_body(m, "application/media", body, (int)strlen(body));
    c->reinvite_tid = send_request(m, c->proxy, NULL, c->cid, c->did, 0, 0);
    pthread_mutex_unlock(&lk);
    return c->reinvite_tid < 0 ? -1 : 0;
}

int am_session_hold(int did, const char *wav)
{
    (void)wav;
    call_t *c = call_by(0, did);
    if (!c) return -1;
    c->local_hold = 1;
    return reinvite(did, c->media, "sendonly");
}

int am_session_off_hold(int did)
{
    call_t *c = call_by(0, did);
    if (!c) return -1;
    c->local_hold = 0;
    return reinvite(did, c->media, "sendrecv");
}

int am_session_inactive(int did)
{
    call_t *c = call_by(0, did);
    return c ? reinvite(did, c->media, "inactive") : -1;
}

int am_session_add_video(int did)
{
    call_t *c = call_by(0, did);
    return c ? reinvite(did, c->media | M_VIDEO, c->local_hold ? "sendonly" : "sendrecv") : -1;
}

int am_session_stop_video(int did)
{
    call_t *c = call_by(0, did);
    if (!c) return -1;
    int r = reinvite(did, c->media & ~M_VIDEO, c->local_hold ? "sendonly" : "sendrecv");
    if (r == 0)
        c->video_on = 0;
    return r;
}

int am_session_reject_video(int did, int reject)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(0, did);
    if (c)
        c->reject_video = reject;
    pthread_mutex_unlock(&lk);
    return c ? 0 : -1;
}

int am_session_send_vfu(int did) { return call_by(0, did) ? 0 : -1; }

static int dialog_send(int did, const char *method, const char *hname, const char *hval,
                       const char *ctype, const char *body, int len)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(0, did);
    int r = -1;
    if (c && c->established) {
        msg_t *m = dialog_request(c, method);
        if (hname)
            msg_add(m, hname, hval);
        if (body)
            msg_body(m, ctype, body, len);
        r = send_request(m, c->proxy, NULL, c->cid, c->did, 0, 0) < 0 ? -1 : 0;
    }
    pthread_mutex_unlock(&lk);
    return r;
}

int am_session_redirect(int tid, int did, int code, const char *url)
{
    pthread_mutex_lock(&lk);
    tr_t *t = tr_by(tid);
    call_t *c = call_by(0, did);
    if (!t || !c) {
        pthread_mutex_unlock(&lk);
        return -1;
    }
    msg_t *r = msg_response(t->req, code);
    msg_add(r, "Contact", s(url));
    send_msg(&t->from, r);
    msg_free(r);
    tr_remove(t);
    call_close(c);
    pthread_mutex_unlock(&lk);
    return 0;
}

int am_session_refer(int did, const char *url, const char *referred_by)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(0, did);
    int r = -1;
    if (c && c->established) {
        msg_t *m = dialog_request(c, "REFER");
        msg_add(m, "Refer-To", s(url));
        if (referred_by)
            msg_add(m, "Referred-By", referred_by);
        r = send_request(m, c->proxy, NULL, c->cid, c->did, 0, 0) < 0 ? -1 : 0;
    }
    pthread_mutex_unlock(&lk);
    return r;
}

int am_session_get_referto(int did, char *out, unsigned len)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(0, did);
    if (c)
        snprintf(out, len, "%s", c->referto);
    pthread_mutex_unlock(&lk);
    return c && c->referto[0] ? 0 : -1;
}

/* The dialog whose Call-ID the request's Replaces header names: its cid, or -1. */
int am_session_find_by_replaces(msg_t *req)
{
    const char *rep = req ? msg_get(req, "Replaces", 0) : NULL;
    if (!rep)
        return -1;
    char callid[256];
    snprintf(callid, sizeof callid, "%s", rep);
    callid[strcspn(callid, ";")] = 0;
    pthread_mutex_lock(&lk);
    call_t *c = call_by_callid(callid);
    int cid = c ? c->cid : -1;
    pthread_mutex_unlock(&lk);
    return cid;
}

int am_session_send_request(int did, const char *method, const char *ctype, const char *body, int size)
{
    return dialog_send(did, method, NULL, NULL, ctype, body, body ? (int)strlen(body) : 0);
    (void)size;
}

int am_session_send_notify(int did, const char *state, const char *ctype, const char *body, int size)
{
    (void)size;
    return dialog_send(did, "NOTIFY", "Subscription-State", state, ctype, body, body ? (int)strlen(body) : 0);
}

int am_session_send_dtmf(int did, int digit)
{
    char body[64];
    snprintf(body, sizeof body, "Signal=%c\r\nDuration=160\r\n", (char)digit);
    return dialog_send(did, "INFO", NULL, NULL, "application/dtmf-relay", body, (int)strlen(body));
}

int am_session_send_rtp_dtmf(int did, char digit)
{
    char body[16];
    snprintf(body, sizeof body, "%c", digit);
    return dialog_send(did, "INFO", NULL, NULL, "audio/telephone-event", body, (int)strlen(body));
}

int am_session_mute(int did)
{
    call_t *c = call_by(0, did);
    return c ? 0 : -1;
}
int am_session_unmute(int did) { return am_session_mute(did); }
int am_session_play_file(int did, const char *wav) { (void)wav; return am_session_mute(did); }

int am_session_record(int did, const char *file)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(0, did);
    int r = -1;
    if (c && !c->rec && file && (c->rec = fopen(file, "wb"))) {
        wav_header(c->rec, 0);
        c->rec_start = now_ms();
        r = 0;
    }
    pthread_mutex_unlock(&lk);
    return r;
}

int am_session_stop_record(int did)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(0, did);
    int r = c && c->rec ? 0 : -1;
    if (c)
        record_stop(c);
    pthread_mutex_unlock(&lk);
    return r;
}

int am_session_get_video_bandwidth(int did, am_bandwidth_stats_t *st)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(0, did);
    int r = c && c->established && c->video_on ? 0 : -1;
    if (r == 0) {
        memset(st, 0, sizeof *st);
        st->upload_rate = st->download_rate = (float)(video_attr.upload_bandwidth > 0 ? video_attr.upload_bandwidth * 1000 : 256000);
    }
    pthread_mutex_unlock(&lk);
    return r;
}

/* ---- API: text ---- */
int am_session_send_text(int did, t140_block_t *b)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(0, did);
    int r = -1;
    if (c && c->established && c->has_peer && b && b->utf8) {
        send_media(c, "text", NULL, NULL, b->utf8, b->size);
        r = 0;
    }
    pthread_mutex_unlock(&lk);
    return r;
}

/* The next received block; its text stays owned by the engine until the next call. */
int am_session_get_text(int did, t140_block_t *b)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(0, did);
    if (c && !c->texts) {
        struct timespec ts;
        clock_gettime(CLOCK_REALTIME, &ts);
        ts.tv_nsec += 20 * 1000000;
        if (ts.tv_nsec >= 1000000000) { ts.tv_sec++; ts.tv_nsec -= 1000000000; }
        pthread_cond_timedwait(&text_cond, &lk, &ts);
        c = call_by(0, did);
    }
    b->size = 0;
    b->utf8 = NULL;
    if (!c) {
        pthread_mutex_unlock(&lk);
        return -1;
    }
    free(c->last_text);
    c->last_text = NULL;
    text_block_t *t = c->texts;
    if (t) {
        c->texts = t->next;
        c->last_text = t->data;
        b->size = t->len;
        b->utf8 = t->data;
        free(t);
    }
    pthread_mutex_unlock(&lk);
    return 0;
}

/* ---- API: file transfer ---- */
int am_session_send_file(int cid, int did, const char *filename, const char *short_name)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(cid, did);
    int r = -1;
    if (c && c->established && filename && (c->fin = fopen(filename, "rb"))) {
        fseek(c->fin, 0, SEEK_END);
        c->fsize = (int)ftell(c->fin);
        c->fsent = 0;
        c->fnext = -1;
        snprintf(c->fname, sizeof c->fname, "%s", filename);
        snprintf(c->fshort, sizeof c->fshort, "%s", short_name ? short_name : filename);
        char size[32];
        snprintf(size, sizeof size, "%d", c->fsize);
        send_media(c, "fileinfo", "Size", size, c->fshort, (int)strlen(c->fshort));
        r = 0;
    }
    pthread_mutex_unlock(&lk);
    return r;
}

int am_session_receive_file(int cid, int did, const char *filename)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(cid, did);
    int r = -1;
    if (c && filename && (c->fout = fopen(filename, "wb"))) {
        snprintf(c->fpath, sizeof c->fpath, "%s", filename);
        c->frecv = 0;
        if (c->fsize == 0) {
            fclose(c->fout);
            c->fout = NULL;
        }
        send_media(c, "fileready", "Offset", "0", "", 0);
        r = 0;
    }
    pthread_mutex_unlock(&lk);
    return r;
}

int am_session_file_info(int cid, int did, am_fileinfo_t *fi)
{
    pthread_mutex_lock(&lk);
    call_t *c = call_by(cid, did);
    if (!c) {
        for (call_t *x = calls; x; x = x->next)
            if ((cid > 0 && x->cid == cid) || (did > 0 && x->did == did))
                c = x;
    }
    if (!c) {
        pthread_mutex_unlock(&lk);
        return -1;
    }
    memset(fi, 0, sizeof *fi);
    snprintf(fi->filename, sizeof fi->filename, "%s", c->outgoing ? c->fshort : c->fname);
    fi->file_size = c->fsize;
    fi->bytes_sent = c->fsent;
    fi->bytes_received = c->frecv;
    pthread_mutex_unlock(&lk);
    return 0;
}

int am_session_stop_transfer(int cid, int did) { return am_session_stop(cid, did, 603); }

int am_session_get_udpftp_bandwidth(int did, am_bandwidth_stats_t *st)
{
    call_t *c = call_by(0, did);
    if (!c) return -1;
    memset(st, 0, sizeof *st);
    return 0;
}

/* ---- API: subscriptions and publications ---- */
int am_subscription_start(const char *identity, const char *url, const char *proxy, const char *outbound,
                          const char *evt, const char *accept, int expires)
{
    char exp[16];
    pthread_mutex_lock(&lk);
    sub_t *sb = calloc(1, sizeof(sub_t));
    sb->sid = next_id++;
    sb->did = next_id++;
    new_callid(sb->callid, sizeof sb->callid);
    snprintf(sb->identity, sizeof sb->identity, "%s", s(identity));
    snprintf(sb->url, sizeof sb->url, "%s", s(url));
    snprintf(sb->evt, sizeof sb->evt, "%s", s(evt));
    sb->next = subs;
    subs = sb;
    msg_t *m = new_request("SUBSCRIBE", sb->url, sb->identity, sb->url, sb->callid, &sb->cseq);
    msg_add(m, "Event", sb->evt);
    if (accept)
        msg_add(m, "Accept", accept);
    snprintf(exp, sizeof exp, "%d", expires);
    msg_add(m, "Expires", exp);
    int sid = sb->sid;
    if (send_request(m, proxy, outbound, 0, sb->did, 0, sb->sid) < 0)
        sid = -1;
    pthread_mutex_unlock(&lk);
    return sid;
}

int am_subscription_remove(int did)
{
    pthread_mutex_lock(&lk);
    for (sub_t **p = &subs; *p; p = &(*p)->next)
        if ((*p)->did == did) {
            *p = (*p)->next;
            pthread_mutex_unlock(&lk);
            return 0;
        }
    pthread_mutex_unlock(&lk);
    return -1;
}

int am_publish_send(const char *url, const char *from, const char *proxy, const char *route,
                    const char *evt, const char *expires, const char *ctype, const char *body)
{
    char callid[64];
    pthread_mutex_lock(&lk);
    new_callid(callid, sizeof callid);
    msg_t *m = msg_request("PUBLISH", s(url));
    msg_add(m, "From", s(from));
    msg_add(m, "To", s(url));
    msg_add(m, "Call-ID", callid);
    msg_add(m, "CSeq", "1 PUBLISH");
    msg_add(m, "Event", s(evt));
    msg_add(m, "Expires", s(expires));
    msg_body(m, ctype, body, body ? (int)strlen(body) : 0);
    int r = send_request(m, proxy, route, 0, 0, 0, 0) < 0 ? -1 : 0;
    pthread_mutex_unlock(&lk);
    return r;
}

/* ---- API: sound cards, players, codecs, cameras ---- */
static int find_card(am_sndcard_t *card, const char *name)
{
    if (card->card != 0)
        return -1;
    snprintf(card->name, sizeof card->name, "%s", name);
    snprintf(card->driver_type, sizeof card->driver_type, "stand-in");
    card->capabilities = 0;
    return 0;
}

int am_option_find_in_sound_card(am_sndcard_t *c) { return find_card(c, "Stand-in microphone"); }
int am_option_find_out_sound_card(am_sndcard_t *c) { return find_card(c, "Stand-in speaker"); }
int am_option_select_in_sound_card(int card) { if (card != 0) return -1; in_card = card; return 0; }
int am_option_select_out_sound_card(int card) { if (card != 0) return -1; out_card = card; return 0; }
int am_option_set_volume_in_sound_card(int card, int v) { if (card != 0) return -1; in_volume = v; return 0; }
int am_option_get_volume_in_sound_card(int card) { return card == 0 ? in_volume : -1; }
int am_option_set_mute_in_sound_card(int card, int enable) { if (card != 0) return -1; in_mute = enable; return 0; }

int am_option_set_volume_out_sound_card(int card, int mixer, int v)
{
    if (card != 0 || mixer < 0 || mixer > 1) return -1;
    out_volume[mixer] = v;
    return 0;
}

int am_option_get_volume_out_sound_card(int card, int mixer)
{
    return card == 0 && mixer >= 0 && mixer <= 1 ? out_volume[mixer] : -1;
}

int am_option_set_mute_out_sound_card(int card, int mixer, int enable)
{
    if (card != 0 || mixer < 0 || mixer > 1) return -1;
    out_mute[mixer] = enable;
    return 0;
}

/* Plays nothing aloud: a WAV file is checked and kept as playing until it is stopped. */
int am_player_start(int card, const char *path, int loop)
{
    (void)loop;
    char riff[4];
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f)
        return -1;
    int ok = fread(riff, 1, 4, f) == 4 && memcmp(riff, "RIFF", 4) == 0;
    fclose(f);
    if (!ok || card < 0 || card > 1)
        return -1;
    pthread_mutex_lock(&lk);
    player_on[card] = 1;
    snprintf(player_file[card], sizeof player_file[card], "%s", path);
    pthread_mutex_unlock(&lk);
    fprintf(stderr, "amsip stand-in: playing %s\n", path);
    return 0;
}

int am_player_stop(int card)
{
    if (card < 0 || card > 1)
        return -1;
    pthread_mutex_lock(&lk);
    if (player_on[card])
        fprintf(stderr, "amsip stand-in: stopped %s\n", player_file[card]);
    player_on[card] = 0;
    pthread_mutex_unlock(&lk);
    return 0;
}

int am_player_stop_all(void) { am_player_stop(0); return am_player_stop(1); }
int am_player_stop_terminated(void) { return 0; }

static int codec_modify(char names[][64], int *enabled, am_codec_info_t *codec, int index)
{
    if (index < 0 || index >= 16)
        return -1;
    pthread_mutex_lock(&lk);
    snprintf(names[index], 64, "%s", codec->name);
    enabled[index] = codec->enable;
    pthread_mutex_unlock(&lk);
    return 0;
}

int am_codec_info_modify(am_codec_info_t *codec, int index) { return codec_modify(audio_codecs, audio_enabled, codec, index); }
int am_video_codec_info_modify(am_codec_info_t *codec, int index) { return codec_modify(video_codecs, video_enabled, codec, index); }

int am_video_codec_attr_modify(am_video_codec_attr_t *attr)
{
    video_attr = *attr;
    return 0;
}

int am_option_find_camera(am_camera_t *cam)
{
    static const char *names[] = { "Static picture", "Stand-in camera" };
    if (cam->card < 0 || cam->card > 1)
        return -1;
    snprintf(cam->name, sizeof cam->name, "%s", names[cam->card]);
    return 0;
}

