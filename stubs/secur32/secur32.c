/*
 * Stand-in for Windows' secur32.dll on Linux, so that SSPIServer's own code runs here, marshalling
 * and all. The test project builds it with gcc as "secur32.dll" in its output folder. It holds only
 * the functions SSPIServer calls, with the arguments and struct layouts SSPIInterface declares, and
 * a plain handshake of its own in place of real authentication:
 *   first token  "HELO" + anything               -> SEC_I_CONTINUE_NEEDED, output token "CHAL" + 8 random bytes
 *   second token "RESP" + each of those bytes + 1 -> SEC_E_OK
 *   second token "RESP" + 8 other bytes           -> SEC_E_LOGON_DENIED
 *   any other token                               -> SEC_E_INVALID_TOKEN
 * The packages "Negotiate" and "NTLM" are known; any other name is SEC_E_SECPKG_NOT_FOUND. Their infos
 * are static, so FreeContextBuffer has nothing to free. Credentials take one of MAX_CREDENTIALS slots
 * until FreeCredentialsHandle gives it back; with all slots taken, AcquireCredentialsHandle answers
 * SEC_E_INSUFFICIENT_MEMORY.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define SEC_E_OK 0
#define SEC_I_CONTINUE_NEEDED 0x00090312
#define SEC_E_INVALID_HANDLE ((int32_t)0x80090301)
#define SEC_E_SECPKG_NOT_FOUND ((int32_t)0x80090305)
#define SEC_E_INVALID_TOKEN ((int32_t)0x80090308)
#define SEC_E_NO_IMPERSONATION ((int32_t)0x8009030B)
#define SEC_E_LOGON_DENIED ((int32_t)0x8009030C)
#define SEC_E_INTERNAL_ERROR ((int32_t)0x80090304)
#define SEC_E_INSUFFICIENT_MEMORY ((int32_t)0x80090300)
#define SEC_E_BUFFER_TOO_SMALL ((int32_t)0x80090321)
#define SECBUFFER_TOKEN 2
#define CHALLENGE_SIZE 8
#define TOKEN_SIZE (4 + CHALLENGE_SIZE)
#define MAX_CREDENTIALS 64

typedef struct { void *dwLower; void *dwUpper; } SecHandle;
typedef struct { uint32_t LowPart; int32_t HighPart; } SecInteger;
typedef struct { int32_t cbBuffer; int32_t BufferType; unsigned char *pvBuffer; } SecBuffer;
typedef struct { int32_t ulVersion; int32_t cBuffers; SecBuffer *pBuffers; } SecBufferDesc;
typedef struct
{
    uint32_t fCapabilities;
    uint16_t wVersion;
    uint16_t wRPCID;
    uint32_t cbMaxToken;
    const char *Name;
    const char *Comment;
} SecPkgInfo;

/* The state of one handshake, held by its context handle. */
typedef struct
{
    unsigned char challenge[CHALLENGE_SIZE];
    int authenticated;
} Context;

static SecPkgInfo packages[] = {
    { 0, 1, 9, 48256, "Negotiate", "Negotiate stand-in" },
    { 0, 1, 10, 2888, "NTLM", "NTLM stand-in" },
};

/* The package of each credentials handle given out; NULL for a free slot. */
static SecPkgInfo *credentials[MAX_CREDENTIALS];

/* Their addresses mark the handles this library gave out. */
static char credentials_tag;
static char context_tag;

static SecPkgInfo *find_package(const char *name)
{
    for (size_t i = 0; name != NULL && i < sizeof(packages) / sizeof(packages[0]); i++)
        if (strcasecmp(packages[i].Name, name) == 0)
            return &packages[i];
    return NULL;
}

static SecPkgInfo **find_credentials(SecHandle *credential)
{
    SecPkgInfo **slot = credential != NULL && credential->dwUpper == &credentials_tag ? credential->dwLower : NULL;
    return slot != NULL && *slot != NULL ? slot : NULL;
}

static Context *find_context(SecHandle *context)
{
    return context != NULL && context->dwUpper == &context_tag ? context->dwLower : NULL;
}

static void never_expires(SecInteger *expiry)
{
    expiry->LowPart = 0xFFFFFFFF;
    expiry->HighPart = 0x7FFFFFFF;
}

int32_t QuerySecurityPackageInfo(const char *packageName, SecPkgInfo **packageInfo)
{
    *packageInfo = find_package(packageName);
    return *packageInfo != NULL ? SEC_E_OK : SEC_E_SECPKG_NOT_FOUND;
}

int32_t AcquireCredentialsHandle(const char *principal, const char *package, int32_t credentialUse, void *logonId,
                                 void *authData, int32_t getKeyFn, void *getKeyArgument, SecHandle *credential,
                                 SecInteger *expiry)
{
    SecPkgInfo *info = find_package(package);
    if (info == NULL)
        return SEC_E_SECPKG_NOT_FOUND;
    for (int i = 0; i < MAX_CREDENTIALS; i++)
        if (__sync_bool_compare_and_swap(&credentials[i], NULL, info))
        {
            credential->dwLower = &credentials[i];
            credential->dwUpper = &credentials_tag;
            never_expires(expiry);
            return SEC_E_OK;
        }
    return SEC_E_INSUFFICIENT_MEMORY;
}

int32_t FreeCredentialsHandle(SecHandle *credential)
{
    SecPkgInfo **slot = find_credentials(credential);
    if (slot == NULL)
        return SEC_E_INVALID_HANDLE;
    *slot = NULL;
    credential->dwLower = NULL;
    credential->dwUpper = NULL;
    return SEC_E_OK;
}

int32_t FreeContextBuffer(void *buffer)
{
    return SEC_E_OK;
}

int32_t AcceptSecurityContext(SecHandle *credential, SecHandle *context, SecBufferDesc *input, uint32_t contextReq,
                              uint32_t targetDataRep, SecHandle *newContext, SecBufferDesc *output,
                              uint32_t *contextAttributes, SecInteger *expiry)
{
    Context *state = find_context(context);
    if (find_credentials(credential) == NULL || (context != NULL && state == NULL))
        return SEC_E_INVALID_HANDLE;
    if (input->cBuffers < 1 || output->cBuffers < 1 || input->pBuffers->BufferType != SECBUFFER_TOKEN)
        return SEC_E_INVALID_TOKEN;

    const SecBuffer *in = input->pBuffers;
    SecBuffer *out = output->pBuffers;
    *contextAttributes = 0;
    never_expires(expiry);

    if (context == NULL)
    {
        if (in->cbBuffer < 4 || memcmp(in->pvBuffer, "HELO", 4) != 0)
            return SEC_E_INVALID_TOKEN;
        if (out->cbBuffer < TOKEN_SIZE)
            return SEC_E_BUFFER_TOO_SMALL;
        state = calloc(1, sizeof(Context));
        if (state == NULL || getentropy(state->challenge, CHALLENGE_SIZE) != 0)
        {
            free(state);
            return SEC_E_INTERNAL_ERROR;
        }
        memcpy(out->pvBuffer, "CHAL", 4);
        memcpy(out->pvBuffer + 4, state->challenge, CHALLENGE_SIZE);
        out->cbBuffer = TOKEN_SIZE;
        newContext->dwLower = state;
        newContext->dwUpper = &context_tag;
        return SEC_I_CONTINUE_NEEDED;
    }

    *newContext = *context;
    if (in->cbBuffer != TOKEN_SIZE || memcmp(in->pvBuffer, "RESP", 4) != 0)
        return SEC_E_INVALID_TOKEN;
    out->cbBuffer = 0;
    for (int i = 0; i < CHALLENGE_SIZE; i++)
        if (in->pvBuffer[4 + i] != (unsigned char)(state->challenge[i] + 1))
            return SEC_E_LOGON_DENIED;
    state->authenticated = 1;
    return SEC_E_OK;
}

int32_t ImpersonateSecurityContext(SecHandle *context)
{
    Context *state = find_context(context);
    if (state == NULL)
        return SEC_E_INVALID_HANDLE;
    return state->authenticated ? SEC_E_OK : SEC_E_NO_IMPERSONATION;
}

int32_t RevertSecurityContext(SecHandle *context)
{
    return find_context(context) != NULL ? SEC_E_OK : SEC_E_INVALID_HANDLE;
}

int32_t DeleteSecurityContext(SecHandle *context)
{
    Context *state = find_context(context);
    if (state == NULL)
        return SEC_E_INVALID_HANDLE;
    free(state);
    context->dwLower = NULL;
    context->dwUpper = NULL;
    return SEC_E_OK;
}
