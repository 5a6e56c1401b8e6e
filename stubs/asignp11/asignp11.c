/*
 * Stand-in for the a.sign client's PKCS#11 library (libASignP11.so) with its readers and cards.
 * Not the vendor's library: it exports only what atrustasign binds, with the 64-bit Unix layouts
 * (CK_ULONG is unsigned long, default packing), and signs for real with OpenSSL's libcrypto.
 *
 * Readers are the subfolders of $ASIGNP11_READERS (default /var/lib/asignp11/readers), named like
 * the folder. A reader holds a card while it has key.pem (the card's EC P-256 private key) and
 * cert.der (its certificate). The card shows one object labelled C.CH.SIG whose value is cert.der.
 * C_RKSign signs with the card in the reader that ReaderName in /etc/atrust/asignclient/config
 * names when C_Initialize runs, or with the first reader holding a card where it says * or is
 * missing.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/ecdsa.h>
#include <openssl/evp.h>
#include <openssl/pem.h>

typedef unsigned long CK_ULONG;
typedef unsigned char CK_BYTE;

#define CKR_OK 0x000UL
#define CKR_SLOT_ID_INVALID 0x003UL
#define CKR_GENERAL_ERROR 0x005UL
#define CKR_ARGUMENTS_BAD 0x007UL
#define CKR_ATTRIBUTE_TYPE_INVALID 0x012UL
#define CKR_DEVICE_ERROR 0x030UL
#define CKR_OBJECT_HANDLE_INVALID 0x082UL
#define CKR_SESSION_HANDLE_INVALID 0x0B3UL
#define CKR_TOKEN_NOT_PRESENT 0x0E0UL
#define CKR_BUFFER_TOO_SMALL 0x150UL
#define CKR_CRYPTOKI_NOT_INITIALIZED 0x190UL
#define CKR_CRYPTOKI_ALREADY_INITIALIZED 0x191UL

#define CKF_TOKEN_PRESENT 0x1UL
#define CKF_REMOVABLE_DEVICE 0x2UL
#define CKF_HW_SLOT 0x4UL
#define CKA_LABEL 0x003UL
#define CKA_VALUE 0x011UL
#define CK_UNAVAILABLE_INFORMATION (~0UL)

#define LABEL "C.CH.SIG"
#define CERT_OBJECT 1UL
#define MAX_READERS 32
#define MAX_SESSIONS 32
#define CONFIG_FILE "/etc/atrust/asignclient/config"

typedef struct { CK_BYTE major, minor; } CK_VERSION;
typedef struct {
    CK_VERSION cryptokiVersion;
    CK_BYTE manufacturerID[32];
    CK_ULONG flags;
    CK_BYTE libraryDescription[32];
    CK_VERSION libraryVersion;
} CK_INFO;
typedef struct {
    CK_BYTE slotDescription[64];
    CK_BYTE manufacturerID[32];
    CK_ULONG flags;
    CK_VERSION hardwareVersion;
    CK_VERSION firmwareVersion;
} CK_SLOT_INFO;
typedef struct { CK_ULONG type; void *pValue; CK_ULONG ulValueLen; } CK_ATTRIBUTE;

typedef struct { char name[256]; int found; } session_t;

static int initialized;
static char signReader[256];
static session_t sessions[MAX_SESSIONS];

static const char *readersFolder(void)
{
    const char *folder = getenv("ASIGNP11_READERS");
    return folder && *folder ? folder : "/var/lib/asignp11/readers";
}

/* Slot ids come from the reader name, so they stay the same across C_Finalize and C_Initialize. */
static CK_ULONG slotId(const char *name)
{
    CK_ULONG hash = 2166136261UL;
    for (; *name; name++)
        hash = ((hash ^ (CK_BYTE)*name) * 16777619UL) & 0x7fffffffUL;
    return hash ? hash : 1;
}

static void cardFile(char *path, size_t size, const char *reader, const char *file)
{
    snprintf(path, size, "%s/%s/%s", readersFolder(), reader, file);
}

static int hasCard(const char *reader)
{
    char key[1024], cert[1024];
    FILE *f1, *f2;
    cardFile(key, sizeof key, reader, "key.pem");
    cardFile(cert, sizeof cert, reader, "cert.der");
    f1 = fopen(key, "rb");
    f2 = fopen(cert, "rb");
    if (f1) fclose(f1);
    if (f2) fclose(f2);
    return f1 && f2;
}

static int isReader(const struct dirent *entry)
{
    return entry->d_type == DT_DIR && entry->d_name[0] != '.';
}

/* The reader folders in name order; returns their count. */
static int listReaders(char names[][256])
{
    struct dirent **entries;
    int n = scandir(readersFolder(), &entries, isReader, alphasort), count = 0;
    for (int i = 0; i < n; i++)
    {
        if (count < MAX_READERS)
            snprintf(names[count++], 256, "%s", entries[i]->d_name);
        free(entries[i]);
    }
    if (n >= 0)
        free(entries);
    return count;
}

static int readerOfSlot(CK_ULONG slot, char *name)
{
    char names[MAX_READERS][256];
    int count = listReaders(names);
    for (int i = 0; i < count; i++)
    {
        if (slotId(names[i]) == slot)
        {
            strcpy(name, names[i]);
            return 1;
        }
    }
    return 0;
}

static void padded(CK_BYTE *field, size_t size, const char *text)
{
    size_t len = strlen(text);
    memset(field, ' ', size);
    memcpy(field, text, len < size ? len : size);
}

/* ReaderName from the client's settings; "*" where it is missing or empty. */
static void readConfiguredReader(void)
{
    char data[8192] = "";
    FILE *f = fopen(CONFIG_FILE, "rb");
    strcpy(signReader, "*");
    if (!f)
        return;
    data[fread(data, 1, sizeof data - 1, f)] = 0;
    fclose(f);
    char *start = strstr(data, "<ReaderName>"), *end;
    if (!start || !(end = strstr(start += strlen("<ReaderName>"), "</ReaderName>")))
        return;
    while (start < end && (*start == ' ' || *start == '\t' || *start == '\r' || *start == '\n')) start++;
    while (end > start && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n')) end--;
    if (end > start && (size_t)(end - start) < sizeof signReader)
    {
        memcpy(signReader, start, end - start);
        signReader[end - start] = 0;
    }
}

CK_ULONG C_Initialize(void *initArgs)
{
    (void)initArgs;
    if (initialized)
        return CKR_CRYPTOKI_ALREADY_INITIALIZED;
    readConfiguredReader();
    memset(sessions, 0, sizeof sessions);
    initialized = 1;
    return CKR_OK;
}

CK_ULONG C_Finalize(void *reserved)
{
    (void)reserved;
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    initialized = 0;
    return CKR_OK;
}

CK_ULONG C_GetInfo(CK_INFO *info)
{
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    memset(info, 0, sizeof *info);
    info->cryptokiVersion.major = 2;
    info->cryptokiVersion.minor = 20;
    padded(info->manufacturerID, sizeof info->manufacturerID, "asignp11 stand-in");
    padded(info->libraryDescription, sizeof info->libraryDescription, "a.sign client stand-in");
    info->libraryVersion.major = 1;
    return CKR_OK;
}

CK_ULONG C_GetSlotList(unsigned char tokenPresent, CK_ULONG *slotList, CK_ULONG *count)
{
    char names[MAX_READERS][256];
    CK_ULONG slots[MAX_READERS], n = 0;
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    int readers = listReaders(names);
    for (int i = 0; i < readers; i++)
        if (!tokenPresent || hasCard(names[i]))
            slots[n++] = slotId(names[i]);
    if (slotList)
    {
        if (*count < n)
        {
            *count = n;
            return CKR_BUFFER_TOO_SMALL;
        }
        memcpy(slotList, slots, n * sizeof *slots);
    }
    *count = n;
    return CKR_OK;
}

CK_ULONG C_GetSlotInfo(CK_ULONG slot, CK_SLOT_INFO *info)
{
    char name[256];
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (!readerOfSlot(slot, name))
        return CKR_SLOT_ID_INVALID;
    memset(info, 0, sizeof *info);
    padded(info->slotDescription, sizeof info->slotDescription, name);
    padded(info->manufacturerID, sizeof info->manufacturerID, "asignp11 stand-in");
    info->flags = CKF_HW_SLOT | CKF_REMOVABLE_DEVICE | (hasCard(name) ? CKF_TOKEN_PRESENT : 0);
    return CKR_OK;
}

CK_ULONG C_OpenSession(CK_ULONG slot, CK_ULONG flags, void *application, void *notify, CK_ULONG *session)
{
    char name[256];
    (void)flags; (void)application; (void)notify;
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (!readerOfSlot(slot, name))
        return CKR_SLOT_ID_INVALID;
    if (!hasCard(name))
        return CKR_TOKEN_NOT_PRESENT;
    for (CK_ULONG i = 0; i < MAX_SESSIONS; i++)
    {
        if (!sessions[i].name[0])
        {
            strcpy(sessions[i].name, name);
            sessions[i].found = 0;
            *session = i + 1;
            return CKR_OK;
        }
    }
    return CKR_GENERAL_ERROR;
}

static session_t *sessionOf(CK_ULONG session)
{
    if (session < 1 || session > MAX_SESSIONS || !sessions[session - 1].name[0])
        return NULL;
    return &sessions[session - 1];
}

CK_ULONG C_CloseSession(CK_ULONG session)
{
    session_t *s = sessionOf(session);
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (!s)
        return CKR_SESSION_HANDLE_INVALID;
    s->name[0] = 0;
    return CKR_OK;
}

/* The card holds one object, so every search finds it once. */
CK_ULONG C_FindObjectsInit(CK_ULONG session, CK_ATTRIBUTE *templ, CK_ULONG count)
{
    session_t *s = sessionOf(session);
    (void)templ; (void)count;
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (!s)
        return CKR_SESSION_HANDLE_INVALID;
    s->found = 0;
    return CKR_OK;
}

CK_ULONG C_FindObjects(CK_ULONG session, CK_ULONG *objects, CK_ULONG maxCount, CK_ULONG *count)
{
    session_t *s = sessionOf(session);
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (!s)
        return CKR_SESSION_HANDLE_INVALID;
    *count = 0;
    if (!s->found && maxCount > 0)
    {
        objects[0] = CERT_OBJECT;
        *count = 1;
        s->found = 1;
    }
    return CKR_OK;
}

CK_ULONG C_FindObjectsFinal(CK_ULONG session)
{
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    return sessionOf(session) ? CKR_OK : CKR_SESSION_HANDLE_INVALID;
}

static unsigned char *readFile(const char *path, long *size)
{
    unsigned char *data = NULL;
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (*size = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0
        && (data = malloc(*size ? *size : 1)) && fread(data, 1, *size, f) != (size_t)*size)
    {
        free(data);
        data = NULL;
    }
    fclose(f);
    return data;
}

static CK_ULONG copyValue(CK_ATTRIBUTE *attribute, const void *value, CK_ULONG len)
{
    if (!attribute->pValue)
    {
        attribute->ulValueLen = len;
        return CKR_OK;
    }
    if (attribute->ulValueLen < len)
    {
        attribute->ulValueLen = CK_UNAVAILABLE_INFORMATION;
        return CKR_BUFFER_TOO_SMALL;
    }
    memcpy(attribute->pValue, value, len);
    attribute->ulValueLen = len;
    return CKR_OK;
}

CK_ULONG C_GetAttributeValue(CK_ULONG session, CK_ULONG object, CK_ATTRIBUTE *templ, CK_ULONG count)
{
    session_t *s = sessionOf(session);
    CK_ULONG ret = CKR_OK, r;
    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (!s)
        return CKR_SESSION_HANDLE_INVALID;
    if (object != CERT_OBJECT)
        return CKR_OBJECT_HANDLE_INVALID;
    for (CK_ULONG i = 0; i < count; i++)
    {
        if (templ[i].type == CKA_LABEL)
        {
            r = copyValue(&templ[i], LABEL, strlen(LABEL));
        }
        else if (templ[i].type == CKA_VALUE)
        {
            char path[1024];
            long size = 0;
            cardFile(path, sizeof path, s->name, "cert.der");
            unsigned char *cert = readFile(path, &size);
            if (!cert)
                return CKR_DEVICE_ERROR;
            r = copyValue(&templ[i], cert, (CK_ULONG)size);
            free(cert);
        }
        else
        {
            templ[i].ulValueLen = CK_UNAVAILABLE_INFORMATION;
            r = CKR_ATTRIBUTE_TYPE_INVALID;
        }
        if (r != CKR_OK)
            ret = r;
    }
    return ret;
}

/* The reader C_RKSign uses: the configured one, or the first with a card. */
static int signingReader(char *name)
{
    if (strcmp(signReader, "*") != 0)
    {
        strcpy(name, signReader);
        return hasCard(name);
    }
    char names[MAX_READERS][256];
    int count = listReaders(names);
    for (int i = 0; i < count; i++)
    {
        if (hasCard(names[i]))
        {
            strcpy(name, names[i]);
            return 1;
        }
    }
    return 0;
}

/* ECDSA P-256 over SHA-256 of the data, returned as r then s, 32 bytes each. */
CK_ULONG C_RKSign(unsigned char *data, CK_ULONG dataLen, unsigned char *signature, CK_ULONG *signatureLen)
{
    char reader[256], path[1024];
    CK_ULONG ret = CKR_DEVICE_ERROR;
    EVP_PKEY *key = NULL;
    EVP_MD_CTX *ctx = NULL;
    ECDSA_SIG *sig = NULL;
    unsigned char der[128];
    const unsigned char *p = der;
    size_t derLen = sizeof der;
    FILE *f;

    if (!initialized)
        return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (!data || !signatureLen)
        return CKR_ARGUMENTS_BAD;
    if (!signingReader(reader))
        return CKR_TOKEN_NOT_PRESENT;
    if (!signature || *signatureLen < 64)
    {
        *signatureLen = 64;
        return signature ? CKR_BUFFER_TOO_SMALL : CKR_OK;
    }
    cardFile(path, sizeof path, reader, "key.pem");
    if (!(f = fopen(path, "rb")))
        return CKR_TOKEN_NOT_PRESENT;
    key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    if (key && (ctx = EVP_MD_CTX_new())
        && EVP_DigestSignInit(ctx, NULL, EVP_sha256(), NULL, key) == 1
        && EVP_DigestSign(ctx, der, &derLen, data, dataLen) == 1
        && (sig = d2i_ECDSA_SIG(NULL, &p, (long)derLen))
        && BN_bn2binpad(ECDSA_SIG_get0_r(sig), signature, 32) == 32
        && BN_bn2binpad(ECDSA_SIG_get0_s(sig), signature + 32, 32) == 32)
    {
        *signatureLen = 64;
        ret = CKR_OK;
    }
    ECDSA_SIG_free(sig);
    EVP_MD_CTX_free(ctx);
    EVP_PKEY_free(key);
    return ret;
}
