/* Stand-in for amsiptools (libamsiptools.so): the headset HID hooks keep the state the phone sets
 * (ringer, mute, audio, presence light, message waiting) and report no button events; the machine
 * GUID is derived from /etc/machine-id. */
#include <stdio.h>
#include <string.h>

typedef struct { void *a, *b, *c, *d; } hid_hooks_t;
typedef struct { char volume_name[256], volume_physicalname[256], volume_serial[22], volume_guid[42]; } am_hdd_guid_t;

static struct { int started, ringer, mute, audio, presence, mwi, sendcalls; } hid;

int hid_hooks_start(hid_hooks_t *h) { (void)h; hid.started = 1; return 0; }
int hid_hooks_stop(hid_hooks_t *h) { (void)h; hid.started = 0; return 0; }
int hid_hooks_get_events(hid_hooks_t *h) { (void)h; return hid.started ? 0 : -1; }
int hid_hooks_get_audioenabled(hid_hooks_t *h) { (void)h; return hid.audio; }
int hid_hooks_get_mute(hid_hooks_t *h) { (void)h; return hid.mute; }
int hid_hooks_set_audioenabled(hid_hooks_t *h, int v) { (void)h; hid.audio = v; return 0; }
int hid_hooks_set_presence_indicator(hid_hooks_t *h, int v) { (void)h; hid.presence = v; return 0; }
int hid_hooks_set_mute(hid_hooks_t *h, int v) { (void)h; hid.mute = v; return 0; }
int hid_hooks_set_messagewaiting(hid_hooks_t *h, int v) { (void)h; hid.mwi = v; return 0; }
int hid_hooks_set_sendcalls(hid_hooks_t *h, int v) { (void)h; hid.sendcalls = v; return 0; }

int hid_hooks_set_ringer(hid_hooks_t *h, int v)
{
    (void)h;
    if (hid.ringer != v)
        fprintf(stderr, "amsiptools stand-in: headset ringer %s\n", v ? "on" : "off");
    hid.ringer = v;
    return 0;
}

int hdd_guid_get(am_hdd_guid_t *g)
{
    char id[64] = "";
    FILE *f = fopen("/etc/machine-id", "r");
    if (!f || !fgets(id, sizeof id, f) || strlen(id) < 32) {
        if (f)
            fclose(f);
        return -1;
    }
    fclose(f);
    memset(g, 0, sizeof *g);
    snprintf(g->volume_name, sizeof g->volume_name, "/");
    snprintf(g->volume_physicalname, sizeof g->volume_physicalname, "machine-id");
    snprintf(g->volume_serial, sizeof g->volume_serial, "%.8s", id);
    snprintf(g->volume_guid, sizeof g->volume_guid, "{%.8s-%.4s-%.4s-%.4s-%.12s}", id, id + 8, id + 12, id + 16, id + 20);
    return 0;
}
