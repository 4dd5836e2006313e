/*
 * Stand-in for the Windows credential functions of credui.dll and advapi32.dll, used off Windows.
 * It is not the Windows code: the store is the one file $HOME/.credstore, and the credential
 * dialog is a console prompt on standard input and output. The build compiles this file into
 * both credui.dll.so and advapi32.dll.so.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;

#define CRED_TYPE_GENERIC 1
#define CRED_PRESERVE_CREDENTIAL_BLOB 0x1

#define CREDUI_FLAGS_SHOW_SAVE_CHECK_BOX 0x40
#define CREDUI_FLAGS_ALWAYS_SHOW_UI 0x80
#define CREDUI_FLAGS_EXPECT_CONFIRMATION 0x20000
#define CREDUI_FLAGS_GENERIC_CREDENTIALS 0x40000

#define NO_ERROR 0
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_CANCELLED 1223
#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_ACCOUNT_NAME 1315

/* Laid out as the CREDENTIAL struct of Win32CredentialsProvider.cs. */
typedef struct
{
    uint32_t Flags;
    uint32_t Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

typedef struct
{
    int cbSize;
    void *hwndParent;
    WCHAR *pszMessageText;
    WCHAR *pszCaptionText;
    void *hbmBanner;
} CREDUI_INFOW;

/* One record of the store, keyed by type and target. */
typedef struct
{
    uint32_t type;
    WCHAR *target;
    WCHAR *user;
    uint32_t size;
    uint8_t *blob;
} Record;

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

static int wsame(const WCHAR *a, const WCHAR *b)
{
    size_t n = wlen(a);
    return n == wlen(b) && (n == 0 || memcmp(a, b, n * sizeof(WCHAR)) == 0);
}

static WCHAR *wdup(const WCHAR *s)
{
    size_t n = wlen(s);
    WCHAR *d = malloc((n + 1) * sizeof(WCHAR));
    if (n)
        memcpy(d, s, n * sizeof(WCHAR));
    d[n] = 0;
    return d;
}

/* Copies s into a buffer of max characters, its terminator included. */
static void wcopy(WCHAR *dst, uint32_t max, const WCHAR *s, size_t n)
{
    if (n >= max)
        n = max - 1;
    memcpy(dst, s, n * sizeof(WCHAR));
    dst[n] = 0;
}

static const char *store_path(void)
{
    static char path[4096];
    const char *home = getenv("HOME");
    snprintf(path, sizeof path, "%s/.credstore", home ? home : ".");
    return path;
}

/* The file holds the records one after another: type, target, user name and blob, each string
   as its length in characters followed by its UTF-16 characters, the blob as its size in bytes
   followed by its bytes. */
static int read_block(FILE *f, void **data, uint32_t *n, size_t unit)
{
    if (fread(n, sizeof *n, 1, f) != 1)
        return 0;
    *data = calloc((size_t)*n + 1, unit);
    return fread(*data, unit, *n, f) == *n;
}

static Record *load(size_t *count)
{
    Record *all = NULL, r;
    uint32_t n;
    FILE *f = fopen(store_path(), "rb");
    *count = 0;
    if (!f)
        return NULL;
    while (fread(&r.type, sizeof r.type, 1, f) == 1
            && read_block(f, (void **)&r.target, &n, sizeof(WCHAR))
            && read_block(f, (void **)&r.user, &n, sizeof(WCHAR))
            && read_block(f, (void **)&r.blob, &r.size, 1))
    {
        all = realloc(all, (*count + 1) * sizeof(Record));
        all[(*count)++] = r;
    }
    fclose(f);
    return all;
}

static void save(const Record *all, size_t count)
{
    FILE *f = fopen(store_path(), "wb");
    if (!f)
        return;
    for (size_t i = 0; i < count; i++)
    {
        uint32_t target = wlen(all[i].target), user = wlen(all[i].user);
        fwrite(&all[i].type, sizeof(uint32_t), 1, f);
        fwrite(&target, sizeof target, 1, f);
        fwrite(all[i].target, sizeof(WCHAR), target, f);
        fwrite(&user, sizeof user, 1, f);
        fwrite(all[i].user, sizeof(WCHAR), user, f);
        fwrite(&all[i].size, sizeof(uint32_t), 1, f);
        fwrite(all[i].blob, 1, all[i].size, f);
    }
    fclose(f);
}

static void release(Record *all, size_t count)
{
    for (size_t i = 0; i < count; i++)
    {
        free(all[i].target);
        free(all[i].user);
        free(all[i].blob);
    }
    free(all);
}

static long find(const Record *all, size_t count, uint32_t type, const WCHAR *target)
{
    for (size_t i = 0; i < count; i++)
        if (all[i].type == type && wsame(all[i].target, target))
            return (long)i;
    return -1;
}

/* CRED_PRESERVE_CREDENTIAL_BLOB takes no blob: one passed with it is refused. */
BOOL CredWriteW(const CREDENTIALW *cred, uint32_t flags)
{
    if ((flags & CRED_PRESERVE_CREDENTIAL_BLOB) && cred->CredentialBlobSize)
        return 0;
    size_t count;
    Record *all = load(&count);
    Record r = { cred->Type, wdup(cred->TargetName), wdup(cred->UserName), cred->CredentialBlobSize,
            malloc(cred->CredentialBlobSize + 1) };
    long i = find(all, count, r.type, r.target);
    if (r.size)
        memcpy(r.blob, cred->CredentialBlob, r.size);
    if (i < 0)
    {
        all = realloc(all, (count + 1) * sizeof(Record));
        i = (long)count++;
    }
    else
    {
        free(all[i].target);
        free(all[i].user);
        free(all[i].blob);
    }
    all[i] = r;
    save(all, count);
    release(all, count);
    return 1;
}

/* The record comes back as one block: the struct, then the blob, then its strings. */
BOOL CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **cred)
{
    size_t count;
    Record *all = load(&count);
    long i = find(all, count, type, target);
    *cred = NULL;
    if (i >= 0)
    {
        size_t t = wlen(all[i].target) + 1, u = wlen(all[i].user) + 1;
        CREDENTIALW *c = calloc(1, sizeof(CREDENTIALW) + (t + u) * sizeof(WCHAR) + all[i].size + 1);
        c->Type = type;
        c->CredentialBlob = (uint8_t *)(c + 1);
        c->TargetName = (WCHAR *)(c->CredentialBlob + (all[i].size + 1) / 2 * 2);
        c->UserName = c->TargetName + t;
        c->CredentialBlobSize = all[i].size;
        memcpy(c->TargetName, all[i].target, t * sizeof(WCHAR));
        memcpy(c->UserName, all[i].user, u * sizeof(WCHAR));
        memcpy(c->CredentialBlob, all[i].blob, all[i].size);
        *cred = c;
    }
    release(all, count);
    return i >= 0;
}

BOOL CredDeleteW(const WCHAR *target, uint32_t type, uint32_t flags)
{
    size_t count;
    Record *all = load(&count);
    long i = find(all, count, type, target);
    if (i >= 0)
    {
        Record gone = all[i];
        all[i] = all[count - 1];
        all[count - 1] = gone;
        save(all, count - 1);
    }
    else
        errno = ERROR_NOT_FOUND;
    release(all, count);
    return i >= 0;
}

static void print(const char *label, const WCHAR *s)
{
    fputs(label, stdout);
    for (; s && *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80)
            putchar(c);
        else if (c < 0x800)
            printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    fflush(stdout);
}

/* Reads one UTF-8 line from fd 0 a byte at a time, so that nothing after it is taken from a later
   prompt, into a buffer of max characters. Returns its length, or -1 at the end of input. */
static int read_line(WCHAR *buf, uint32_t max)
{
    unsigned char b;
    uint32_t n = 0, c = 0;
    int more = 0, got = 0;
    ssize_t r;
    while ((r = read(0, &b, 1)) == 1 && b != '\n')
    {
        got = 1;
        if (more && (b & 0xC0) == 0x80)
            c = c << 6 | (b & 0x3F), more--;
        else if (b >= 0xF0)
            c = b & 0x07, more = 3;
        else if (b >= 0xE0)
            c = b & 0x0F, more = 2;
        else if (b >= 0xC0)
            c = b & 0x1F, more = 1;
        else
            c = b, more = 0;
        if (more || b == '\r')
            continue;
        if (c >= 0x10000 && n + 2 < max)
        {
            buf[n++] = 0xD800 + ((c - 0x10000) >> 10);
            buf[n++] = 0xDC00 + (c & 0x3FF);
        }
        else if (c < 0x10000 && n + 1 < max)
            buf[n++] = c;
    }
    buf[n] = 0;
    return r == 1 || got ? (int)n : -1;
}

/* The credential that the last prompt with EXPECT_CONFIRMATION holds until it is confirmed. */
static WCHAR *pending_target, *pending_user, *pending_password;

static void drop_pending(void)
{
    free(pending_target);
    free(pending_user);
    free(pending_password);
    pending_target = pending_user = pending_password = NULL;
}

uint32_t CredUIPromptForCredentialsW(const CREDUI_INFOW *info, const WCHAR *target, void *reserved,
        uint32_t authError, WCHAR *user, uint32_t maxUser, WCHAR *password, uint32_t maxPassword,
        BOOL *save, uint32_t flags)
{
    WCHAR answer[8];
    if ((flags & CREDUI_FLAGS_GENERIC_CREDENTIALS) && !(flags & CREDUI_FLAGS_ALWAYS_SHOW_UI))
    {
        size_t count;
        Record *all = load(&count);
        long i = find(all, count, CRED_TYPE_GENERIC, target);
        if (i >= 0)
        {
            wcopy(user, maxUser, all[i].user, wlen(all[i].user));
            wcopy(password, maxPassword, (WCHAR *)all[i].blob, all[i].size / sizeof(WCHAR));
        }
        release(all, count);
        if (i >= 0)
            return NO_ERROR;
    }

    print("", info->pszCaptionText);
    print("\n", info->pszMessageText);
    print("\nTarget: ", target);
    print("\nUser name: ", NULL);
    if (read_line(user, maxUser) <= 0)
        return ERROR_CANCELLED;
    print("Password: ", NULL);
    if (read_line(password, maxPassword) < 0)
        return ERROR_CANCELLED;
    if (flags & CREDUI_FLAGS_SHOW_SAVE_CHECK_BOX)
    {
        print("Save (y/n): ", NULL);
        if (read_line(answer, sizeof answer / sizeof answer[0]) < 0)
            return ERROR_CANCELLED;
        *save = answer[0] == 'y' || answer[0] == 'Y';
    }

    if (flags & CREDUI_FLAGS_EXPECT_CONFIRMATION)
    {
        drop_pending();
        pending_target = wdup(target);
        pending_user = wdup(user);
        pending_password = wdup(password);
    }
    return NO_ERROR;
}

/* TRUE stores the pending credential as a GENERIC record, the password as UTF-16 with no
   terminator; FALSE drops it. */
uint32_t CredUIConfirmCredentialsW(const WCHAR *target, BOOL confirm)
{
    if (!pending_target || !wsame(pending_target, target))
        return ERROR_NOT_FOUND;
    if (confirm)
    {
        CREDENTIALW cred = { 0 };
        cred.Type = CRED_TYPE_GENERIC;
        cred.TargetName = pending_target;
        cred.UserName = pending_user;
        cred.CredentialBlobSize = wlen(pending_password) * sizeof(WCHAR);
        cred.CredentialBlob = (uint8_t *)pending_password;
        CredWriteW(&cred, 0);
    }
    drop_pending();
    return NO_ERROR;
}

/* Splits DOMAIN\user at the first backslash. */
uint32_t CredUIParseUserNameW(const WCHAR *userName, WCHAR *user, uint32_t maxUser, WCHAR *domain,
        uint32_t maxDomain)
{
    size_t n = wlen(userName), d = 0;
    while (d < n && userName[d] != '\\')
        d++;
    if (d == n)
        return ERROR_INVALID_ACCOUNT_NAME;
    if (d + 1 > maxDomain || n - d > maxUser)
        return ERROR_INSUFFICIENT_BUFFER;
    wcopy(domain, maxDomain, userName, d);
    wcopy(user, maxUser, userName + d + 1, n - d - 1);
    return NO_ERROR;
}
