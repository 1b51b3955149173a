/*
 * Local stand-in for the program's protected native library `sytaro`.
 * Does HMAC-SHA256, AES-256-GCM and string lookup over TEST keys and strings
 * read from a local config file; holds none of the real program's values.
 *
 * Config (read once, at first use): $SYTARO_CONFIG, else sytaro.conf next to
 * this library, else stubs/test-keys.conf relative to the cwd.
 * Lines: `key.N=<hex>`, `str.N=<text>`, `#` comments.
 *
 * Return codes: 0 ok, 1 bad argument or unknown id, 2 output buffer too small,
 * 3 crypto failure.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

#define MAX_ID 16
#define MAX_KEY 256
#define MAX_STR 512

static uint8_t keys[MAX_ID][MAX_KEY];
static int key_len[MAX_ID];
static char strs[MAX_ID][MAX_STR];
static int str_len[MAX_ID];
static pthread_once_t loaded = PTHREAD_ONCE_INIT;

static int hex_val(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

static FILE* open_config(void)
{
    const char* env = getenv("SYTARO_CONFIG");
    if (env && *env) return fopen(env, "r");

    Dl_info info;
    if (dladdr((void*)open_config, &info) && info.dli_fname) {
        char path[4096];
        snprintf(path, sizeof path, "%s", info.dli_fname);
        char* slash = strrchr(path, '/');
        snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "sytaro.conf");
        FILE* f = fopen(path, "r");
        if (f) return f;
    }
    return fopen("stubs/test-keys.conf", "r");
}

static void load_config(void)
{
    FILE* f = open_config();
    if (!f) { fprintf(stderr, "sytaro stub: no config file found\n"); return; }

    char line[2048];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char* eq = strchr(line, '=');
        if (line[0] == '#' || !eq) continue;
        *eq = 0;
        const char* val = eq + 1;
        int id;
        char kind[8], rest;
        if (sscanf(line, "%7[a-z].%d%c", kind, &id, &rest) != 2 || id < 1 || id >= MAX_ID) continue;

        if (strcmp(kind, "key") == 0) {
            int n = (int)strlen(val) / 2, ok = strlen(val) % 2 == 0 && n <= MAX_KEY;
            for (int i = 0; ok && i < n; i++) {
                int hi = hex_val(val[2 * i]), lo = hex_val(val[2 * i + 1]);
                if (hi < 0 || lo < 0) ok = 0;
                else keys[id][i] = (uint8_t)(hi << 4 | lo);
            }
            key_len[id] = ok ? n : 0;
        } else if (strcmp(kind, "str") == 0) {
            int n = (int)strlen(val);
            if (n > MAX_STR) continue;
            memcpy(strs[id], val, n);
            str_len[id] = n;
        }
    }
    fclose(f);
}

int sytaro_hmac(int keyId, const uint8_t* msg, int msgLen, uint8_t* outHex, int outCap)
{
    pthread_once(&loaded, load_config);
    if (keyId < 1 || keyId >= MAX_ID || key_len[keyId] == 0 || msgLen < 0 || (!msg && msgLen) || !outHex)
        return 1;
    if (outCap < 64) return 2;

    static const uint8_t empty[1];
    uint8_t mac[32];
    size_t macLen = 0;
    if (!EVP_Q_mac(NULL, "HMAC", NULL, "SHA256", NULL, keys[keyId], key_len[keyId],
                   msg ? msg : empty, (size_t)msgLen, mac, sizeof mac, &macLen) || macLen != 32)
        return 3;

    static const char digits[] = "0123456789abcdef";
    for (int i = 0; i < 32; i++) {
        outHex[2 * i] = (uint8_t)digits[mac[i] >> 4];
        outHex[2 * i + 1] = (uint8_t)digits[mac[i] & 15];
    }
    if (outCap > 64) outHex[64] = 0;
    return 0;
}

int sytaro_aes_gcm(int keyId, const uint8_t* plain, int plainLen, uint8_t* out, int outCap, int* outLen)
{
    pthread_once(&loaded, load_config);
    if (keyId < 1 || keyId >= MAX_ID || key_len[keyId] != 32 || plainLen < 0 || (!plain && plainLen) ||
        !out || !outLen)
        return 1;
    if (outCap - 28 < plainLen) return 2;

    int rc = 3, n = 0, fin = 0;
    EVP_CIPHER_CTX* ctx = EVP_CIPHER_CTX_new();
    if (ctx && RAND_bytes(out, 12) == 1 &&
        EVP_EncryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, keys[keyId], out) == 1 &&
        (plainLen == 0 || EVP_EncryptUpdate(ctx, out + 12, &n, plain, plainLen) == 1) &&
        EVP_EncryptFinal_ex(ctx, out + 12 + n, &fin) == 1 &&
        EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, 16, out + 12 + n + fin) == 1) {
        *outLen = 12 + n + fin + 16;
        rc = 0;
    }
    EVP_CIPHER_CTX_free(ctx);
    return rc;
}

int sytaro_string(int strId, uint8_t* out, int outCap, int* outLen)
{
    pthread_once(&loaded, load_config);
    if (strId < 1 || strId >= MAX_ID || str_len[strId] == 0 || !out || !outLen) return 1;
    if (str_len[strId] > outCap) return 2;
    memcpy(out, strs[strId], str_len[strId]);
    *outLen = str_len[strId];
    return 0;
}
