/* Stand-in for the amsip engine (not real SIP): the plain text message format that the engine
 * stand-in (libamsip.so) and the PBX stand-in (amsip-pbx) exchange over loopback UDP.
 * A message is a start line ("METHOD uri" or "SIP/2.0 code reason"), "Name: value" header lines,
 * an empty line and the body. */
#ifndef STANDIN_MSG_H
#define STANDIN_MSG_H

#include <netinet/in.h>

#define MSG_MAXH 48
#define MSG_MAX 65000

typedef struct msg {
    int code;             /* 0 for a request */
    char method[32];      /* request method, or the method of the CSeq for a response */
    char uri[512];        /* request target */
    char reason[128];
    int nh;
    char *hn[MSG_MAXH];
    char *hv[MSG_MAXH];
    char *body;
    int blen;
} msg_t;

msg_t *msg_parse(const char *buf, int len);
msg_t *msg_request(const char *method, const char *uri);
/* A response to req: Via, From, To, Call-ID and CSeq copied. */
msg_t *msg_response(const msg_t *req, int code);
msg_t *msg_dup(const msg_t *m);
void msg_free(msg_t *m);
void msg_add(msg_t *m, const char *name, const char *val);
void msg_set(msg_t *m, const char *name, const char *val);
const char *msg_get(const msg_t *m, const char *name, int index);
void msg_del(msg_t *m, const char *name, int index);
void msg_body(msg_t *m, const char *ctype, const char *body, int len);
int msg_build(const msg_t *m, char *out, int max);
const char *msg_reason(int code);
int msg_cseq(const msg_t *m);

/* The user part of an address in any of its forms ("Name" <sip:u@h>, sip:u@h, u@h, u). */
void addr_user(const char *addr, char *out, int max);
/* The host:port of an address; returns -1 when the host is not on this machine's loopback. */
int addr_resolve(const char *addr, struct sockaddr_in *sa, int default_port);

#endif
