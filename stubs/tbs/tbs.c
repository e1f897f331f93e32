/*
 * Stand-in for Windows' TPM Base Services (tbs.dll), built as libtbs.so, which Mono loads for
 * DllImport("tbs.dll"). It forwards each raw TPM command to a TPM simulator (swtpm) listening on
 * 127.0.0.1 at the port in the environment setting TBS_TPM_PORT (default 2321), read when a
 * context is created. The simulator serves one connection at a time, so each command gets a
 * connection of its own and contexts hold none: a context left open cannot block another.
 * Like TBS, a context flushes the TPM 2.0 objects loaded through it when it is closed.
 * Errors come back as TBS_RESULT codes.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define TBS_SUCCESS 0u
#define TBS_E_INTERNAL_ERROR 0x80284001u
#define TBS_E_BAD_PARAMETER 0x80284002u
#define TBS_E_INVALID_OUTPUT_POINTER 0x80284003u
#define TBS_E_INVALID_CONTEXT 0x80284004u
#define TBS_E_INSUFFICIENT_BUFFER 0x80284005u
#define TBS_E_IOERROR 0x80284006u
#define TBS_E_INVALID_CONTEXT_PARAM 0x80284007u
#define TBS_E_TPM_NOT_FOUND 0x8028400Fu

#define TPM_VERSION_12 1u
#define TPM_VERSION_20 2u
#define TPM_IFTYPE_EMULATOR 4u

typedef struct { uint32_t structVersion, tpmVersion, tpmInterfaceType, tpmImpRevision; } TPM_DEVICE_INFO;
typedef struct { uint32_t version; uint32_t flags; } TBS_CONTEXT_PARAMS2;
#define MAX_OBJECTS 16
#define MAX_CONTEXTS 4096
typedef struct { int used; unsigned short port; int count; uint32_t objects[MAX_OBJECTS]; } context;

/* Handles are small numbers (a slot number plus one), as TBS's are, not pointers. */
static context contexts[MAX_CONTEXTS];

static context *find(uintptr_t handle)
{
    return handle >= 1 && handle <= MAX_CONTEXTS && contexts[handle - 1].used ? &contexts[handle - 1] : NULL;
}

static uint32_t be32(const uint8_t *p)
{
    return ((uint32_t)p[0] << 24) | ((uint32_t)p[1] << 16) | ((uint32_t)p[2] << 8) | p[3];
}

static unsigned short tpm_port(void)
{
    const char *s = getenv("TBS_TPM_PORT");
    int port = s ? atoi(s) : 0;
    return port > 0 && port < 65536 ? (unsigned short)port : 2321;
}

static int write_all(int fd, const uint8_t *p, size_t n)
{
    while (n > 0) {
        ssize_t w = send(fd, p, n, 0);
        if (w <= 0) return -1;
        p += w;
        n -= (size_t)w;
    }
    return 0;
}

static int read_all(int fd, uint8_t *p, size_t n)
{
    while (n > 0) {
        ssize_t r = recv(fd, p, n, 0);
        if (r <= 0) return -1;
        p += r;
        n -= (size_t)r;
    }
    return 0;
}

/* Sends one command and reads the whole response, whose length is in bytes 2-5. */
static uint32_t transact(unsigned short port, const uint8_t *cmd, uint32_t cmd_len, uint8_t *result, uint32_t *result_len)
{
    struct sockaddr_in addr;
    uint8_t header[10];
    uint32_t size;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0) return TBS_E_INTERNAL_ERROR;
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons(port);
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) < 0) {
        close(fd);
        return TBS_E_TPM_NOT_FOUND;
    }
    if (write_all(fd, cmd, cmd_len) < 0 || read_all(fd, header, sizeof header) < 0) {
        close(fd);
        return TBS_E_IOERROR;
    }
    size = be32(header + 2);
    if (size < sizeof header) {
        close(fd);
        return TBS_E_IOERROR;
    }
    if (size > *result_len) {
        close(fd);
        return TBS_E_INSUFFICIENT_BUFFER;
    }
    memcpy(result, header, sizeof header);
    if (read_all(fd, result + sizeof header, size - sizeof header) < 0) {
        close(fd);
        return TBS_E_IOERROR;
    }
    close(fd);
    *result_len = size;
    return TBS_SUCCESS;
}

uint32_t Tbsi_Context_Create(const TBS_CONTEXT_PARAMS2 *params, uintptr_t *handle)
{
    uintptr_t i;
    if (handle == NULL) return TBS_E_INVALID_OUTPUT_POINTER;
    if (params == NULL || (params->version != 1 && params->version != 2)) return TBS_E_INVALID_CONTEXT_PARAM;
    for (i = 0; i < MAX_CONTEXTS && contexts[i].used; i++) {}
    if (i == MAX_CONTEXTS) return TBS_E_INTERNAL_ERROR;
    contexts[i].used = 1;
    contexts[i].port = tpm_port();
    contexts[i].count = 0;
    *handle = i + 1;
    return TBS_SUCCESS;
}

static void flush(context *c, uint32_t object)
{
    uint8_t cmd[14] = { 0x80, 0x01, 0, 0, 0, 14, 0, 0, 0x01, 0x65 }, reply[16];
    uint32_t len = sizeof reply;
    cmd[10] = (uint8_t)(object >> 24); cmd[11] = (uint8_t)(object >> 16); cmd[12] = (uint8_t)(object >> 8); cmd[13] = (uint8_t)object;
    transact(c->port, cmd, sizeof cmd, reply, &len);
}

/* Keeps the list of transient objects that TPM2_Load and TPM2_LoadExternal made and
 * TPM2_FlushContext has not yet removed. */
static void track(context *c, const uint8_t *cmd, const uint8_t *result)
{
    uint32_t cc = be32(cmd + 6), i;
    if (cmd[0] != 0x80 || be32(result + 6) != 0) return;
    if ((cc == 0x157 || cc == 0x167) && c->count < MAX_OBJECTS) c->objects[c->count++] = be32(result + 10);
    if (cc == 0x165)
        for (i = 0; i < (uint32_t)c->count; i++)
            if (c->objects[i] == be32(cmd + 10)) c->objects[i] = c->objects[--c->count];
}

uint32_t Tbsip_Context_Close(uintptr_t hcontext)
{
    context *handle = find(hcontext);
    if (handle == NULL) return TBS_E_INVALID_CONTEXT;
    while (handle->count > 0) flush(handle, handle->objects[--handle->count]);
    handle->used = 0;
    return TBS_SUCCESS;
}

uint32_t Tbsip_Submit_Command(uintptr_t hcontext, uint32_t locality, uint32_t priority, const uint8_t *cmd, int32_t cmd_len,
                              uint8_t *result, int32_t *result_len)
{
    uint32_t len, rc;
    context *handle = find(hcontext);
    (void)locality;
    (void)priority;
    if (handle == NULL) return TBS_E_INVALID_CONTEXT;
    if (cmd == NULL || cmd_len < 10) return TBS_E_BAD_PARAMETER;
    if (result == NULL || result_len == NULL) return TBS_E_INVALID_OUTPUT_POINTER;
    len = (uint32_t)*result_len;
    rc = transact(handle->port, cmd, (uint32_t)cmd_len, result, &len);
    if (rc == TBS_SUCCESS) {
        *result_len = (int32_t)len;
        if (cmd_len >= 14 && len >= 14) track(handle, cmd, result);
    }
    return rc;
}

/* The TPM's version is found by sending it TPM2_GetRandom: a TPM 2.0 answers with tag 0x8001,
 * a TPM 1.2 with its own error tag 0x00C4. */
uint32_t Tbsi_GetDeviceInfo(uint32_t size, TPM_DEVICE_INFO *info)
{
    static const uint8_t probe[] = { 0x80, 0x01, 0, 0, 0, 12, 0, 0, 0x01, 0x7B, 0, 1 };
    uint8_t reply[64];
    uint32_t len = sizeof reply, rc;
    if (info == NULL) return TBS_E_INVALID_OUTPUT_POINTER;
    if (size < sizeof(TPM_DEVICE_INFO)) return TBS_E_BAD_PARAMETER;
    rc = transact(tpm_port(), probe, sizeof probe, reply, &len);
    if (rc != TBS_SUCCESS) return rc;
    if (reply[0] == 0x80 && reply[1] == 0x01) info->tpmVersion = TPM_VERSION_20;
    else if (reply[0] == 0x00 && reply[1] == 0xC4) info->tpmVersion = TPM_VERSION_12;
    else return TBS_E_TPM_NOT_FOUND;
    info->structVersion = 1;
    info->tpmInterfaceType = TPM_IFTYPE_EMULATOR;
    info->tpmImpRevision = 0;
    return TBS_SUCCESS;
}
