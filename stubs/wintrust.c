/* Stand-in for Windows' trust check (wintrust.dll), which Signature.Verify calls and which Mono lacks.
   Built with cc -shared -fPIC into libwintrust.so beside SoftBox.exe, where Mono finds it for "wintrust.dll".
   WinVerifyTrust accepts a PE file whose certificate table (data directory 4) is present; it checks no
   signature, chain or revocation. The structs follow Signature's Trust and FileInfo. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

struct file_info { uint32_t size; const uint16_t *path; void *handle; void *subject; };
struct trust { uint32_t size; void *policy; void *sip; uint32_t ui, revocation, choice; struct file_info *data; uint32_t state_action; void *state; void *url; uint32_t flags, context; void *signature; };

#define TRUST_E_NOSIGNATURE 0x800B0100

/* UTF-16 to UTF-8; returns 0 when the path does not fit. */
static int utf8_path(const uint16_t *in, char *out, size_t room) {
    size_t n = 0;
    for (; *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00); in++; }
        if (n + 5 > room) return 0;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0; return 1;
}

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* 1 when the file is a PE file with a certificate table. */
static int has_certificate_table(const char *path) {
    unsigned char b[256]; uint32_t pe, dirs, count; int found = 0;
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    if (fread(b, 1, 64, f) == 64 && b[0] == 'M' && b[1] == 'Z' && (pe = le32(b + 0x3C)) > 0 && fseek(f, pe, SEEK_SET) == 0 && fread(b, 1, sizeof b, f) == sizeof b && memcmp(b, "PE\0\0", 4) == 0) {
        uint16_t magic = b[24] | b[25] << 8; /* optional header after the 4-byte signature and 20-byte file header */
        if (magic == 0x10B) { count = le32(b + 24 + 92); dirs = 24 + 96; }
        else if (magic == 0x20B) { count = le32(b + 24 + 108); dirs = 24 + 112; }
        else count = 0;
        if (count > 4) found = le32(b + dirs + 4 * 8) != 0 && le32(b + dirs + 4 * 8 + 4) != 0;
    }
    fclose(f); return found;
}

int WinVerifyTrust(void *hwnd, void *action, struct trust *trust) {
    char path[4096];
    (void)hwnd; (void)action;
    if (trust->state_action == 2) return 0;
    if (!trust->data || !trust->data->path || !utf8_path(trust->data->path, path, sizeof path)) return (int)TRUST_E_NOSIGNATURE;
    return has_certificate_table(path) ? 0 : (int)TRUST_E_NOSIGNATURE;
}
