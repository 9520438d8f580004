/*
 * Helpers shared by the stand-ins in this folder (see README.md, "Stand-ins").
 * The stand-ins replace card readers and remote medical-insurance services that these
 * machines do not have. What lies on a reader is read from files in the current directory:
 * idcard.txt (key=value lines), sicard.txt (the social card) and ec.json (the e-certificate).
 */
#ifndef STUB_H
#define STUB_H

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* Copies src into dst, cut to cap bytes with the terminating NUL. */
static inline void copy_out(char *dst, const char *src, size_t cap)
{
    if (dst == NULL || cap == 0)
        return;
    strncpy(dst, src, cap - 1);
    dst[cap - 1] = '\0';
}

/* The whole file, NUL-terminated (free it), or NULL when it does not exist. */
static inline char *read_file(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *buf = malloc(n + 1);
    n = (long)fread(buf, 1, n, f);
    buf[n] = '\0';
    fclose(f);
    if (len != NULL)
        *len = n;
    return buf;
}

/* Line `number` (from 1) of the file without its line end; 0 when the file or line is missing. */
static inline int read_line(const char *path, int number, char *out, size_t cap)
{
    char *text = read_file(path, NULL);
    if (text == NULL)
        return 0;
    char *line = text;
    for (int i = 1; i < number && line != NULL; i++) {
        line = strchr(line, '\n');
        if (line != NULL)
            line++;
    }
    int found = line != NULL && *line != '\0';
    if (found) {
        line[strcspn(line, "\r\n")] = '\0';
        copy_out(out, line, cap);
    }
    free(text);
    return found;
}

/* The value of `key` in key=value lines; an empty string when the key is missing. */
static inline void kv_get(const char *text, const char *key, char *out, size_t cap)
{
    size_t klen = strlen(key);
    copy_out(out, "", cap);
    for (const char *line = text; line != NULL && *line != '\0'; ) {
        if (strncmp(line, key, klen) == 0 && line[klen] == '=') {
            const char *value = line + klen + 1;
            size_t n = strcspn(value, "\r\n");
            if (n >= cap)
                n = cap - 1;
            memcpy(out, value, n);
            out[n] = '\0';
            return;
        }
        line = strchr(line, '\n');
        if (line != NULL)
            line++;
    }
}

/*
 * The value of the first "key" in a JSON text: a string's characters (escapes kept as
 * written) or a number or literal as written. Returns 0 when the key is missing.
 */
static inline int json_get(const char *json, const char *key, char *out, size_t cap)
{
    char pattern[128];
    snprintf(pattern, sizeof pattern, "\"%s\"", key);
    const char *p = json == NULL ? NULL : strstr(json, pattern);
    copy_out(out, "", cap);
    if (p == NULL)
        return 0;
    p += strlen(pattern);
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n')
        p++;
    if (*p++ != ':')
        return 0;
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n')
        p++;
    size_t n = 0;
    if (*p == '"') {
        p++;
        while (p[n] != '\0' && p[n] != '"')
            n += p[n] == '\\' && p[n + 1] != '\0' ? 2 : 1;
    } else {
        n = strcspn(p, ",}] \t\r\n");
    }
    if (n >= cap)
        n = cap - 1;
    memcpy(out, p, n);
    out[n] = '\0';
    return 1;
}

/* Base64 of len bytes into out (room for 4 * ((len + 2) / 3) + 1 bytes). */
static inline void base64(const unsigned char *in, long len, char *out)
{
    static const char table[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    long o = 0;
    for (long i = 0; i < len; i += 3) {
        unsigned long v = (unsigned long)in[i] << 16;
        if (i + 1 < len)
            v |= (unsigned long)in[i + 1] << 8;
        if (i + 2 < len)
            v |= in[i + 2];
        out[o++] = table[(v >> 18) & 63];
        out[o++] = table[(v >> 12) & 63];
        out[o++] = i + 1 < len ? table[(v >> 6) & 63] : '=';
        out[o++] = i + 2 < len ? table[v & 63] : '=';
    }
    out[o] = '\0';
}

/* The values of `keys` in key=value lines, each followed by '|', appended to out. */
static inline void join_fields(const char *text, const char **keys, size_t count, char *out, size_t cap)
{
    char value[1024];
    for (size_t i = 0; i < count; i++) {
        kv_get(text, keys[i], value, sizeof value);
        strncat(out, value, cap - strlen(out) - 1);
        strncat(out, "|", cap - strlen(out) - 1);
    }
}

/* The bytes of the photo named by idcard.txt's photo= line (free them); NULL without one. */
static inline unsigned char *photo_bytes(const char *card, long *len)
{
    char path[1024];
    kv_get(card, "photo", path, sizeof path);
    return path[0] == '\0' ? NULL : (unsigned char *)read_file(path, len);
}

/* The photo named by idcard.txt's photo= line, base64-encoded (free it); NULL without one. */
static inline char *photo_base64(const char *card)
{
    long len;
    unsigned char *bytes = photo_bytes(card, &len);
    if (bytes == NULL)
        return NULL;
    char *text = malloc(4 * ((len + 2) / 3) + 1);
    base64(bytes, len, text);
    free(bytes);
    return text;
}

/* ec.json without trailing white space (free it), or NULL when nobody is at the terminal. */
static inline char *read_ec(void)
{
    char *person = read_file("ec.json", NULL);
    for (size_t n = person == NULL ? 0 : strlen(person); n > 0 && strchr(" \t\r\n", person[n - 1]) != NULL; n--)
        person[n - 1] = '\0';
    return person;
}

#define NO_EC "{\"code\":-1,\"message\":\"未获取到医保电子凭证或人脸信息\"}"

/* The platform's reply to ec.query: the person in ec.json, or code -1 without one. */
static inline void ec_reply(char *out, size_t cap)
{
    char *person = read_ec();
    if (person == NULL)
        copy_out(out, NO_EC, cap);
    else
        snprintf(out, cap, "{\"code\":0,\"message\":\"成功\",\"data\":%s}", person);
    free(person);
}

/* The local time in the given strftime format. */
static inline void now(const char *format, char *out, size_t cap)
{
    time_t t = time(NULL);
    strftime(out, cap, format, localtime(&t));
}

#endif
