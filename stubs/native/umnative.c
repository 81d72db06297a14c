/*
 * Stand-in, on Linux, for the native DLLs that UpdateLib P/Invokes, mapped to this library by
 * UpdateLib.dll.config:
 *   - the Update Manager's CDDecrypt.dll (FileDownload, FileDecrypt) and UpdateDownload.dll
 *     (displayMD5): real work, written from UpdateLib's callers. The stand-in's cipher is a
 *     byte-wise XOR with UpdateManagerConstants.SeedValue (13).
 *   - Windows (kernel32 LoadLibrary, wininet InternetGetConnectedState, the Advapi32 registry
 *     and credential functions): plain stand-ins. The registry answers "key not found", the
 *     machine is reported connected, credentials are kept in this process's memory.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <curl/curl.h>
#include <openssl/evp.h>

#define SEED_VALUE 13
#define PASSWORD_KEY 15
#define ERROR_FILE_NOT_FOUND 2

/* ---- kernel32 / wininet ---- */

void *LoadLibrary(const char *fileName)
{
    return fileName == NULL ? NULL : dlopen(fileName, RTLD_NOW);
}

int InternetGetConnectedState(int *description, int reserved)
{
    (void)reserved;
    if (description != NULL)
    {
        *description = 0x02; /* INTERNET_CONNECTION_LAN */
    }
    return 1;
}

/* ---- CDDecrypt.dll ---- */

static char *read_file(const char *path, long *length)
{
    FILE *file = fopen(path, "rb");
    char *data = NULL;
    if (file == NULL)
    {
        return NULL;
    }
    if (fseek(file, 0, SEEK_END) == 0 && (*length = ftell(file)) >= 0 && fseek(file, 0, SEEK_SET) == 0)
    {
        data = malloc(*length + 1);
        if (data != NULL && fread(data, 1, *length, file) != (size_t)*length)
        {
            free(data);
            data = NULL;
        }
    }
    fclose(file);
    if (data != NULL)
    {
        data[*length] = '\0';
    }
    return data;
}

/* Decrypts the file in place; the plain text is also handed back. Returns 0 on success. */
int FileDecrypt(const char *path, char **plainText)
{
    long length = 0;
    char *data;
    FILE *file;
    *plainText = NULL;
    if (path == NULL || (data = read_file(path, &length)) == NULL)
    {
        return 1;
    }
    for (long i = 0; i < length; i++)
    {
        data[i] ^= SEED_VALUE;
    }
    file = fopen(path, "wb");
    if (file == NULL || fwrite(data, 1, length, file) != (size_t)length)
    {
        if (file != NULL)
        {
            fclose(file);
        }
        free(data);
        return 2;
    }
    fclose(file);
    *plainText = data;
    return 0;
}

/* Downloads the URL into a new temporary file whose path is handed back; no file on failure. */
int FileDownload(const char *url, char **localPath, const char *proxyAddress, int proxyPort,
                 const char *proxyUsername, const char *proxyEncryptedPassword, int useSystemDefaultProxy)
{
    char path[] = "/tmp/umdownloadXXXXXX";
    long status = 0;
    CURLcode result;
    CURL *curl;
    FILE *file;
    int fd;

    *localPath = NULL;
    if (url == NULL || (fd = mkstemp(path)) < 0)
    {
        return 1;
    }
    file = fdopen(fd, "wb");
    curl = curl_easy_init();
    if (file == NULL || curl == NULL)
    {
        if (file != NULL)
        {
            fclose(file);
        }
        unlink(path);
        return 1;
    }
    curl_easy_setopt(curl, CURLOPT_URL, url);
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, file);
    curl_easy_setopt(curl, CURLOPT_FOLLOWLOCATION, 1L);
    if (proxyAddress != NULL && proxyAddress[0] != '\0')
    {
        curl_easy_setopt(curl, CURLOPT_PROXY, proxyAddress);
        if (proxyPort > 0)
        {
            curl_easy_setopt(curl, CURLOPT_PROXYPORT, (long)proxyPort);
        }
        if (proxyUsername != NULL && proxyUsername[0] != '\0')
        {
            char *password = strdup(proxyEncryptedPassword != NULL ? proxyEncryptedPassword : "");
            for (char *c = password; *c != '\0'; c++)
            {
                *c ^= PASSWORD_KEY;
            }
            curl_easy_setopt(curl, CURLOPT_PROXYUSERNAME, proxyUsername);
            curl_easy_setopt(curl, CURLOPT_PROXYPASSWORD, password);
            result = curl_easy_perform(curl);
            free(password);
        }
        else
        {
            result = curl_easy_perform(curl);
        }
    }
    else
    {
        if (!useSystemDefaultProxy)
        {
            curl_easy_setopt(curl, CURLOPT_PROXY, "");
        }
        result = curl_easy_perform(curl);
    }
    curl_easy_getinfo(curl, CURLINFO_RESPONSE_CODE, &status);
    curl_easy_cleanup(curl);
    fclose(file);
    if (result != CURLE_OK || status >= 400)
    {
        unlink(path);
        return 1;
    }
    *localPath = strdup(path);
    return 0;
}

/* ---- UTF-16 strings of the W functions ---- */

static size_t utf16_length(const uint16_t *text)
{
    size_t length = 0;
    while (text[length] != 0)
    {
        length++;
    }
    return length;
}

static char *utf16_to_utf8(const uint16_t *text)
{
    size_t length = utf16_length(text), used = 0;
    char *result = malloc(length * 3 + 1);
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80)
        {
            result[used++] = (char)c;
        }
        else if (c < 0x800)
        {
            result[used++] = (char)(0xC0 | (c >> 6));
            result[used++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            result[used++] = (char)(0xE0 | (c >> 12));
            result[used++] = (char)(0x80 | ((c >> 6) & 0x3F));
            result[used++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            result[used++] = (char)(0xF0 | (c >> 18));
            result[used++] = (char)(0x80 | ((c >> 12) & 0x3F));
            result[used++] = (char)(0x80 | ((c >> 6) & 0x3F));
            result[used++] = (char)(0x80 | (c & 0x3F));
        }
    }
    result[used] = '\0';
    return result;
}

/* ---- UpdateDownload.dll ---- */

/* Returns the file's MD5 as upper-case hex, or NULL when the file cannot be read. */
const char *displayMD5(const uint16_t *fileName)
{
    static __thread char hex[2 * EVP_MAX_MD_SIZE + 1];
    unsigned char digest[EVP_MAX_MD_SIZE], buffer[65536];
    unsigned int digestLength = 0;
    size_t count;
    char *path = utf16_to_utf8(fileName);
    FILE *file = fopen(path, "rb");
    EVP_MD_CTX *context;

    free(path);
    if (file == NULL)
    {
        return NULL;
    }
    context = EVP_MD_CTX_new();
    EVP_DigestInit_ex(context, EVP_md5(), NULL);
    while ((count = fread(buffer, 1, sizeof(buffer), file)) > 0)
    {
        EVP_DigestUpdate(context, buffer, count);
    }
    fclose(file);
    EVP_DigestFinal_ex(context, digest, &digestLength);
    EVP_MD_CTX_free(context);
    for (unsigned int i = 0; i < digestLength; i++)
    {
        sprintf(hex + 2 * i, "%02X", digest[i]);
    }
    return hex;
}

/* ---- Advapi32: registry ---- */

uint32_t RegOpenKeyEx(uintptr_t key, const char *subKey, uint32_t options, int access, uintptr_t *result)
{
    (void)key; (void)subKey; (void)options; (void)access;
    *result = 0;
    return ERROR_FILE_NOT_FOUND;
}

uint32_t RegCloseKey(uintptr_t key)
{
    (void)key;
    return 0;
}

int RegQueryValueEx(uintptr_t key, const char *valueName, int reserved, uint32_t *type, char *data, uint32_t *dataSize)
{
    (void)key; (void)valueName; (void)reserved; (void)type; (void)data; (void)dataSize;
    return ERROR_FILE_NOT_FOUND;
}

int RegEnumValue(uintptr_t key, int index, char *valueName, uint32_t *valueNameSize, int reserved,
                 uint32_t *type, char *data, uint32_t *dataSize)
{
    (void)key; (void)index; (void)valueName; (void)valueNameSize; (void)reserved; (void)type; (void)data; (void)dataSize;
    return ERROR_FILE_NOT_FOUND;
}

/* ---- Advapi32: credentials, kept in this process's memory ---- */

typedef struct
{
    uint32_t Flags;
    int32_t Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIAL;

typedef struct StoredCredential
{
    CREDENTIAL *credential;
    struct StoredCredential *next;
} StoredCredential;

static StoredCredential *credentials = NULL;
static pthread_mutex_t credentialsLock = PTHREAD_MUTEX_INITIALIZER;

static int same_target(const CREDENTIAL *credential, const uint16_t *target, int type)
{
    size_t length = utf16_length(target);
    return credential->Type == type && utf16_length(credential->TargetName) == length &&
           memcmp(credential->TargetName, target, length * sizeof(uint16_t)) == 0;
}

/* Copies a credential into one block that CredFree releases. */
static CREDENTIAL *copy_credential(const CREDENTIAL *source)
{
    size_t target = (utf16_length(source->TargetName) + 1) * sizeof(uint16_t);
    size_t user = source->UserName != NULL ? (utf16_length(source->UserName) + 1) * sizeof(uint16_t) : 0;
    CREDENTIAL *copy = calloc(1, sizeof(CREDENTIAL) + target + user + source->CredentialBlobSize);
    uint8_t *next = (uint8_t *)(copy + 1);

    copy->Flags = source->Flags;
    copy->Type = source->Type;
    copy->Persist = source->Persist;
    copy->TargetName = memcpy(next, source->TargetName, target);
    next += target;
    if (user != 0)
    {
        copy->UserName = memcpy(next, source->UserName, user);
        next += user;
    }
    copy->CredentialBlobSize = source->CredentialBlobSize;
    if (source->CredentialBlob != NULL && source->CredentialBlobSize != 0)
    {
        copy->CredentialBlob = memcpy(next, source->CredentialBlob, source->CredentialBlobSize);
    }
    return copy;
}

static StoredCredential **find_credential(const uint16_t *target, int type)
{
    StoredCredential **entry = &credentials;
    while (*entry != NULL && !same_target((*entry)->credential, target, type))
    {
        entry = &(*entry)->next;
    }
    return entry;
}

int CredWriteW(const CREDENTIAL *credential, uint32_t flags)
{
    StoredCredential **entry;
    (void)flags;
    if (credential == NULL || credential->TargetName == NULL)
    {
        return 0;
    }
    pthread_mutex_lock(&credentialsLock);
    entry = find_credential(credential->TargetName, credential->Type);
    if (*entry == NULL)
    {
        *entry = calloc(1, sizeof(StoredCredential));
    }
    else
    {
        free((*entry)->credential);
    }
    (*entry)->credential = copy_credential(credential);
    pthread_mutex_unlock(&credentialsLock);
    return 1;
}

int CredReadW(const uint16_t *target, int type, int flags, CREDENTIAL **credential)
{
    StoredCredential *entry;
    (void)flags;
    *credential = NULL;
    if (target == NULL)
    {
        return 0;
    }
    pthread_mutex_lock(&credentialsLock);
    entry = *find_credential(target, type);
    if (entry != NULL)
    {
        *credential = copy_credential(entry->credential);
    }
    pthread_mutex_unlock(&credentialsLock);
    return *credential != NULL;
}

int CredDeleteW(const uint16_t *target, int type, int flags)
{
    StoredCredential **entry, *found;
    (void)flags;
    if (target == NULL)
    {
        return 0;
    }
    pthread_mutex_lock(&credentialsLock);
    entry = find_credential(target, type);
    found = *entry;
    if (found != NULL)
    {
        *entry = found->next;
        free(found->credential);
        free(found);
    }
    pthread_mutex_unlock(&credentialsLock);
    return found != NULL;
}

int CredFree(void *buffer)
{
    free(buffer);
    return 1;
}
