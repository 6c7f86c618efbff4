/* Stand-in for the Windows credential functions of advapi32.dll and credui.dll, which these machines lack;
   not part of MinoTia. Built with gcc into libadvapi32.so and libcredui.so, which Mono loads for those names.
   The credential store lives in the process; both prompts read the user name and the password, a line each,
   from standard input. Errors go to errno, which Mono hands to Marshal.GetLastWin32Error. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_FOUND 1168
#define ERROR_CANCELLED 1223

typedef uint16_t WCHAR;
typedef int BOOL;

typedef struct {
    uint32_t Flags, Type;
    WCHAR *TargetName, *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

typedef struct {
    uint32_t cbSize;
    uint8_t rgbHashOfCert[20];
} CERT_CREDENTIAL_INFO;

typedef struct entry {
    CREDENTIALW *credential;
    struct entry *next;
} entry;

static entry *store;

static size_t length(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

static void *put(char **at, const void *from, size_t size)
{
    char *to = *at;
    *at += size;
    return from ? memcpy(to, from, size) : NULL;
}

/* One block, freed by CredFree: the credential, then its strings and blob. */
static CREDENTIALW *copy(const CREDENTIALW *c)
{
    size_t target = (length(c->TargetName) + 1) * 2, user = (length(c->UserName) + 1) * 2;
    CREDENTIALW *d = calloc(1, sizeof *d + target + user + c->CredentialBlobSize);
    char *at = (char *)(d + 1);
    d->Flags = c->Flags;
    d->Type = c->Type;
    d->Persist = c->Persist;
    d->TargetName = put(&at, c->TargetName, target);
    d->UserName = put(&at, c->UserName, user);
    d->CredentialBlobSize = c->CredentialBlobSize;
    d->CredentialBlob = put(&at, c->CredentialBlob, c->CredentialBlobSize);
    return d;
}

static entry **find(const WCHAR *target, uint32_t type)
{
    entry **e = &store;
    size_t n = length(target);
    while (*e && !((*e)->credential->Type == type && length((*e)->credential->TargetName) == n
                   && !memcmp((*e)->credential->TargetName, target, n * 2)))
        e = &(*e)->next;
    return e;
}

BOOL CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    entry **e = find(credential->TargetName, credential->Type);
    if (*e)
        free((*e)->credential);
    else
        *e = calloc(1, sizeof **e);
    (*e)->credential = copy(credential);
    return 1;
}

BOOL CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    entry *e = *find(target, type);
    if (!e) {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    *credential = copy(e->credential);
    return 1;
}

BOOL CredDeleteW(const WCHAR *target, uint32_t type, uint32_t flags)
{
    entry **e = find(target, type), *gone = *e;
    if (!gone) {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    *e = gone->next;
    free(gone->credential);
    free(gone);
    return 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}

/* "@@B" and the certificate's SHA-1 hash in 27 characters of six bits each, least significant first. */
BOOL CredUnmarshalCredentialW(const WCHAR *marshaled, int *type, void **credential)
{
    static const char code[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789#-";
    CERT_CREDENTIAL_INFO info = { sizeof info };
    if (length(marshaled) != 30 || marshaled[0] != '@' || marshaled[1] != '@' || marshaled[2] != 'A' + 1)
        return 0;
    for (int i = 0; i < 27; i++) {
        const char *c = marshaled[3 + i] < 128 ? strchr(code, marshaled[3 + i]) : NULL;
        if (!c)
            return 0;
        for (int bit = 6 * i; bit < 6 * i + 6 && bit < 160; bit++)
            if ((c - code) >> (bit - 6 * i) & 1)
                info.rgbHashOfCert[bit / 8] |= 1 << bit % 8;
    }
    *type = 1;
    *credential = memcpy(malloc(sizeof info), &info, sizeof info);
    return 1;
}

/* A line from fd 0 into line: its length, -1 at the end of input, -2 when it does not fit in size characters. */
static int read_line(WCHAR *line, uint32_t size)
{
    int n = 0;
    char c;
    ssize_t got;
    while ((got = read(0, &c, 1)) == 1 && c != '\n') {
        if (n + 1 >= size)
            return -2;
        line[n++] = (unsigned char)c;
    }
    line[n] = 0;
    return got != 1 && n == 0 ? -1 : n;
}

static int prompt(const WCHAR *target, WCHAR *user, uint32_t userSize, WCHAR *password, uint32_t passwordSize)
{
    fputs("User name and password for ", stderr);
    for (size_t i = 0; i < length(target); i++)
        fputc(target[i], stderr);
    fputs(", a line each:\n", stderr);
    int n = read_line(user, userSize);
    if (n == -2)
        return ERROR_INSUFFICIENT_BUFFER;
    if (n <= 0)
        return ERROR_CANCELLED;
    return read_line(password, passwordSize) == -2 ? ERROR_INSUFFICIENT_BUFFER : 0;
}

int CredUICmdLinePromptForCredentialsW(const WCHAR *target, void *reserved, uint32_t authError, WCHAR *user,
    uint32_t userSize, WCHAR *password, uint32_t passwordSize, BOOL *save, uint32_t flags)
{
    return prompt(target, user, userSize, password, passwordSize);
}

/* The dialog: the terminal prompt stands for it. */
int CredUIPromptForCredentialsW(void *uiInfo, const WCHAR *target, void *reserved, uint32_t authError, WCHAR *user,
    uint32_t userSize, WCHAR *password, uint32_t passwordSize, BOOL *save, uint32_t flags)
{
    return prompt(target, user, userSize, password, passwordSize);
}
