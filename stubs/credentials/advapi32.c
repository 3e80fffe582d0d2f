/* Stand-in for Windows Credential Manager (advapi32's CredReadW, CredWriteW and CredFree) under
 * Mono on Linux. Each credential's blob is kept in a file named after its type and target in
 * $XDG_DATA_HOME/windows-credentials (default ~/.local/share). Built as libadvapi32.so beside the
 * NovaWindows exe, where Mono finds it. Errors go to errno, which Mono reports through
 * Marshal.GetLastWin32Error. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_NOT_FOUND 1168

typedef uint16_t WCHAR;

/* The CREDENTIALW layout: natural alignment, pointer-sized fields on 64-bit. */
typedef struct {
    uint32_t Flags, Type;
    WCHAR *TargetName, *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

/* The file of a credential; letters, digits, '.', '-' and '_' stay, other characters become %XXXX.
 * With create, the folders are made. */
static int path_of(const WCHAR *target, uint32_t type, char *path, size_t size, int create)
{
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    size_t n = data && *data ? (size_t)snprintf(path, size, "%s/windows-credentials", data)
                             : (size_t)snprintf(path, size, "%s/.local/share/windows-credentials", home ? home : ".");
    if (create)
        for (size_t i = 1; i <= n; i++)
            if (path[i] == '/' || path[i] == 0) { char c = path[i]; path[i] = 0; mkdir(path, 0700); path[i] = c; }
    n += (size_t)snprintf(path + n, size - n, "/%u-", type);
    for (size_t i = 0; target[i] && n + 6 < size; i++) {
        WCHAR c = target[i];
        if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_') path[n++] = (char)c;
        else n += (size_t)snprintf(path + n, size - n, "%%%04X", c);
    }
    path[n] = 0;
    return n + 6 < size;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    char path[4096];
    (void)flags;
    if (!credential || !credential->TargetName || !path_of(credential->TargetName, credential->Type, path, sizeof path, 1)) { errno = EINVAL; return 0; }
    FILE *file = fopen(path, "wb");
    if (!file) return 0;
    size_t written = fwrite(credential->CredentialBlob, 1, credential->CredentialBlobSize, file);
    if (fclose(file) != 0 || written != credential->CredentialBlobSize) return 0;
    return 1;
}

/* Hands out one block holding the CREDENTIALW, its blob and its target name; CredFree frees it. */
int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    char path[4096];
    (void)flags;
    if (!target || !credential || !path_of(target, type, path, sizeof path, 0)) { errno = EINVAL; return 0; }
    FILE *file = fopen(path, "rb");
    if (!file) { if (errno == ENOENT) errno = ERROR_NOT_FOUND; return 0; }
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    rewind(file);
    size_t names = (wlen(target) + 1) * sizeof(WCHAR);
    CREDENTIALW *c = size < 0 ? NULL : calloc(1, sizeof *c + names + (size_t)size);
    if (!c || fread((uint8_t *)(c + 1) + names, 1, (size_t)size, file) != (size_t)size) { fclose(file); free(c); errno = EIO; return 0; }
    fclose(file);
    c->Type = type;
    c->TargetName = (WCHAR *)(c + 1);
    memcpy(c->TargetName, target, names);
    c->CredentialBlobSize = (uint32_t)size;
    c->CredentialBlob = (uint8_t *)(c + 1) + names;
    c->Persist = 2;
    *credential = c;
    return 1;
}

void CredFree(void *buffer) { free(buffer); }
