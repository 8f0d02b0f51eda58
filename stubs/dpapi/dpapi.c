/* Stand-in for Windows' DPAPI (crypt32.dll CryptProtectData / CryptUnprotectData, kernel32.dll
 * LocalFree), for running the agent on Linux; only what Dpapi.cs calls. It does the plain work
 * of the machine scope: the protected bytes are the plain ones mixed with a keystream drawn from
 * /etc/machine-id and a random nonce, with a tag, so only this machine gets them back. Not real
 * cryptography. Built by the Makefile beside it as crypt32.dll.so and kernel32.dll.so.
 * Protected layout: "SDP1" | nonce (16) | tag (8) | data. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int cbData; unsigned char *pbData; } DATA_BLOB;

enum { MAGIC = 4, NONCE = 16, TAG = 8, HEAD = MAGIC + NONCE + TAG };

static uint64_t fnv(uint64_t h, const unsigned char *p, size_t n)
{
    while (n--) { h ^= *p++; h *= 0x100000001b3ULL; }
    return h;
}

static uint64_t mix(uint64_t x)
{
    x += 0x9e3779b97f4a7c15ULL;
    x = (x ^ (x >> 30)) * 0xbf58476d1ce4e5b9ULL;
    x = (x ^ (x >> 27)) * 0x94d049bb133111ebULL;
    return x ^ (x >> 31);
}

/* The machine key: a hash of this machine's id, or 0 when it has none. */
static uint64_t machine_key(void)
{
    const char *paths[] = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
    for (int i = 0; i < 2; i++) {
        FILE *f = fopen(paths[i], "r");
        if (!f) continue;
        unsigned char id[64];
        size_t n = fread(id, 1, sizeof id, f);
        fclose(f);
        if (n > 0) return fnv(0xcbf29ce484222325ULL, id, n);
    }
    return 0;
}

/* XORs data with the keystream of (key, nonce) and returns the tag of the plain bytes. */
static uint64_t transform(uint64_t key, const unsigned char *nonce, unsigned char *data, size_t n, int encrypt)
{
    uint64_t seed = fnv(key, nonce, NONCE), tag = mix(seed ^ 0x7461670000000000ULL);
    for (size_t i = 0; i < n; i++) {
        if (encrypt) tag = fnv(tag, &data[i], 1);
        data[i] ^= (unsigned char)(mix(seed + i / 8) >> (8 * (i % 8)));
        if (!encrypt) tag = fnv(tag, &data[i], 1);
    }
    return tag;
}

int CryptProtectData(DATA_BLOB *in, const void *description, void *entropy, void *reserved,
                     void *prompt, int flags, DATA_BLOB *out)
{
    (void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    uint64_t key = machine_key();
    if (!in || !out || in->cbData < 0 || !key) return 0;
    unsigned char *buf = malloc(HEAD + (size_t)in->cbData);
    FILE *random = fopen("/dev/urandom", "r");
    int ok = buf && random && fread(buf + MAGIC, 1, NONCE, random) == NONCE;
    if (random) fclose(random);
    if (!ok) { free(buf); return 0; }
    memcpy(buf, "SDP1", MAGIC);
    memcpy(buf + HEAD, in->pbData, (size_t)in->cbData);
    uint64_t tag = transform(key, buf + MAGIC, buf + HEAD, (size_t)in->cbData, 1);
    memcpy(buf + MAGIC + NONCE, &tag, TAG);
    out->cbData = HEAD + in->cbData;
    out->pbData = buf;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *description, void *entropy, void *reserved,
                       void *prompt, int flags, DATA_BLOB *out)
{
    (void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    uint64_t key = machine_key(), tag;
    if (!in || !out || in->cbData < HEAD || memcmp(in->pbData, "SDP1", MAGIC) || !key) return 0;
    size_t n = (size_t)in->cbData - HEAD;
    unsigned char *plain = malloc(n ? n : 1);
    if (!plain) return 0;
    memcpy(plain, in->pbData + HEAD, n);
    memcpy(&tag, in->pbData + MAGIC + NONCE, TAG);
    if (transform(key, in->pbData + MAGIC, plain, n, 0) != tag) { free(plain); return 0; }
    out->cbData = (int)n;
    out->pbData = plain;
    return 1;
}

/* Frees what the two calls above hand out. */
void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
