/*
 * STAND-IN, not a real device driver: a J2534 04.04 PassThru shared library that plays a VCI
 * with one K-line ECU, so Backend's real (non-simulation) path can be run and tested on Linux.
 *
 * - PassThruOpen/Close/Connect/Disconnect/ReadMsgs/WriteMsgs/StartMsgFilter/StopMsgFilter/
 *   Ioctl/ReadVersion/GetLastError with the 04.04 signatures ("unsigned long" is 32 bits, as
 *   in the Windows ABI the standard is written for).
 * - FIVE_BAUD_INIT answers key bytes 08 08 at ECU address 0x10 only; other addresses time out.
 * - READ_VBATT gives 12600 mV.
 * - The ECU answers after a confirmed 5-baud init. It keeps two stored faults (P0100, P0335)
 *   until a clear, and answers from each request:
 *     KWP71 block  [len cnt title data.. 03]: 07 faults -> FC, 05 clear -> 09, 08 ch -> FB, else 09
 *     ISO 9141-2 (header 68 6A F1) / ISO 14230 (header 8x 10 F1) / headerless frames:
 *       03 / 18 faults, 04 / 14 clear, 01 pid / 21 id data, 10 30 31 3B 3E positive, else 7F sid 11
 *   Data values are computed from the requested identifier.
 * Build: gcc -shared -fPIC -o libj2534stub.so j2534stub.c   (install.sh builds and registers it)
 */
#include <stdint.h>
#include <string.h>
#include <stdio.h>

typedef uint32_t ULONG;
typedef int32_t RESULT;

typedef struct
{
    ULONG ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex;
    unsigned char Data[4128];
} PASSTHRU_MSG;

typedef struct
{
    ULONG NumOfBytes;
    unsigned char *BytePtr;
} SBYTE_ARRAY;

enum { NOERR = 0, ERR_INVALID_CHANNEL_ID = 2, ERR_INVALID_PROTOCOL_ID = 3, ERR_NULL_PARAMETER = 4,
       ERR_DEVICE_NOT_CONNECTED = 8, ERR_TIMEOUT = 9, ERR_DEVICE_IN_USE = 0x0E,
       ERR_INVALID_IOCTL_ID = 0x0F, ERR_BUFFER_EMPTY = 0x10, ERR_INVALID_DEVICE_ID = 0x1A };

#define DEVICE_ID 1
#define CHANNEL_ID 7
#define ECU_ADDRESS 0x10
#define QUEUE 32

static int opened, connected, initDone, kwCounter;
static ULONG protocol, timestamp;
static unsigned char faults[][2] = { { 0x01, 0x00 }, { 0x03, 0x35 } };
static int faultCount = 2;
static PASSTHRU_MSG queue[QUEUE];
static int qHead, qCount;
static char lastError[80] = "";

static RESULT fail(RESULT code, const char *text)
{
    snprintf(lastError, sizeof lastError, "%s", text);
    return code;
}

static unsigned value_of(unsigned id)
{
    return 0x0300 + id * 0x25;
}

/* Service answer without header; returns its length. */
static int service(const unsigned char *req, int n, unsigned char *out)
{
    unsigned char sid = req[0];
    int i, len = 0;
    switch (sid)
    {
        case 0x03:
        case 0x18:
            out[len++] = sid + 0x40;
            if (sid == 0x18) out[len++] = (unsigned char)faultCount;
            for (i = 0; i < faultCount; i++)
            {
                out[len++] = faults[i][0];
                out[len++] = faults[i][1];
                if (sid == 0x18) out[len++] = 0xE0;
            }
            return len;
        case 0x04:
        case 0x14:
            faultCount = 0;
            out[len++] = sid + 0x40;
            for (i = 1; i < n; i++) out[len++] = req[i];
            return len;
        case 0x01:
        case 0x21:
            if (n < 2) break;
            out[len++] = sid + 0x40;
            out[len++] = req[1];
            out[len++] = (unsigned char)(value_of(req[1]) >> 8);
            out[len++] = (unsigned char)value_of(req[1]);
            return len;
        case 0x10:
        case 0x30:
        case 0x31:
        case 0x3B:
        case 0x3E:
            out[len++] = sid + 0x40;
            for (i = 1; i < n; i++) out[len++] = req[i];
            return len;
    }
    out[0] = 0x7F;
    out[1] = sid;
    out[2] = 0x11;
    return 3;
}

/* KWP71 block answer: [len cnt title data.. 03]. */
static int kwp71(const unsigned char *req, int n, unsigned char *out)
{
    unsigned char title = req[2];
    int i, len = 3;
    kwCounter = req[1] + 1;
    if (title == 0x07)
    {
        out[2] = 0xFC;
        for (i = 0; i < faultCount; i++)
        {
            out[len++] = faults[i][0];
            out[len++] = faults[i][1];
        }
    }
    else if (title == 0x08 && n > 4)
    {
        out[2] = 0xFB;
        out[len++] = (unsigned char)(value_of(req[3]) >> 8);
        out[len++] = (unsigned char)value_of(req[3]);
    }
    else
    {
        if (title == 0x05) faultCount = 0;
        out[2] = 0x09;
    }
    out[len++] = 0x03;
    out[0] = (unsigned char)(len - 1);
    out[1] = (unsigned char)kwCounter;
    return len;
}

static void answer(const PASSTHRU_MSG *m)
{
    const unsigned char *req = m->Data;
    int n = (int)m->DataSize, len;
    PASSTHRU_MSG *r;
    if (!initDone || n < 1 || qCount == QUEUE) return;
    r = &queue[(qHead + qCount) % QUEUE];
    memset(r, 0, sizeof *r);
    if (n >= 4 && req[0] == n - 1 && req[n - 1] == 0x03)
    {
        len = kwp71(req, n, r->Data);
    }
    else if (n >= 4 && (req[0] == 0x68 || (req[0] & 0xC0) == 0x80))
    {
        len = 3 + service(req + 3, n - 3, r->Data + 3);
        r->Data[0] = req[0] == 0x68 ? 0x48 : (unsigned char)(0x80 | (len - 3));
        r->Data[1] = req[0] == 0x68 ? 0x6B : req[2];
        r->Data[2] = ECU_ADDRESS;
    }
    else
    {
        len = service(req, n, r->Data);
    }
    r->ProtocolID = protocol;
    r->DataSize = (ULONG)len;
    r->Timestamp = timestamp += 1000;
    qCount++;
}

RESULT PassThruOpen(void *name, ULONG *deviceId)
{
    if (deviceId == NULL) return fail(ERR_NULL_PARAMETER, "null device id");
    if (opened) return fail(ERR_DEVICE_IN_USE, "device already open");
    opened = 1;
    *deviceId = DEVICE_ID;
    return NOERR;
}

RESULT PassThruClose(ULONG deviceId)
{
    if (!opened || deviceId != DEVICE_ID) return fail(ERR_INVALID_DEVICE_ID, "device not open");
    opened = connected = initDone = 0;
    qCount = 0;
    return NOERR;
}

RESULT PassThruConnect(ULONG deviceId, ULONG protocolId, ULONG flags, ULONG baud, ULONG *channelId)
{
    if (!opened || deviceId != DEVICE_ID) return fail(ERR_DEVICE_NOT_CONNECTED, "device not open");
    if (protocolId != 3 && protocolId != 4) return fail(ERR_INVALID_PROTOCOL_ID, "only ISO9141 and ISO14230 (K-line)");
    if (channelId == NULL) return fail(ERR_NULL_PARAMETER, "null channel id");
    connected = 1;
    initDone = 0;
    protocol = protocolId;
    qCount = 0;
    *channelId = CHANNEL_ID;
    return NOERR;
}

RESULT PassThruDisconnect(ULONG channelId)
{
    if (!connected || channelId != CHANNEL_ID) return fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
    connected = initDone = 0;
    qCount = 0;
    return NOERR;
}

RESULT PassThruWriteMsgs(ULONG channelId, PASSTHRU_MSG *msgs, ULONG *numMsgs, ULONG timeout)
{
    ULONG i;
    if (!connected || channelId != CHANNEL_ID) return fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
    if (msgs == NULL || numMsgs == NULL) return fail(ERR_NULL_PARAMETER, "null message");
    for (i = 0; i < *numMsgs; i++) answer(&msgs[i]);
    return NOERR;
}

RESULT PassThruReadMsgs(ULONG channelId, PASSTHRU_MSG *msgs, ULONG *numMsgs, ULONG timeout)
{
    ULONG i, want;
    if (!connected || channelId != CHANNEL_ID) return fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
    if (msgs == NULL || numMsgs == NULL) return fail(ERR_NULL_PARAMETER, "null message");
    want = *numMsgs;
    for (i = 0; i < want && qCount > 0; i++)
    {
        msgs[i] = queue[qHead];
        qHead = (qHead + 1) % QUEUE;
        qCount--;
    }
    *numMsgs = i;
    if (i == 0) return timeout > 0 ? ERR_TIMEOUT : ERR_BUFFER_EMPTY;
    return i < want && timeout > 0 ? ERR_TIMEOUT : NOERR;
}

RESULT PassThruStartMsgFilter(ULONG channelId, ULONG type, PASSTHRU_MSG *mask, PASSTHRU_MSG *pattern, PASSTHRU_MSG *flow, ULONG *filterId)
{
    if (!connected || channelId != CHANNEL_ID) return fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
    if (filterId == NULL) return fail(ERR_NULL_PARAMETER, "null filter id");
    *filterId = 1;
    return NOERR;
}

RESULT PassThruStopMsgFilter(ULONG channelId, ULONG filterId)
{
    return connected && channelId == CHANNEL_ID ? NOERR : fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
}

RESULT PassThruIoctl(ULONG id, ULONG ioctlId, void *input, void *output)
{
    SBYTE_ARRAY *in = (SBYTE_ARRAY *)input, *out = (SBYTE_ARRAY *)output;
    if (ioctlId == 3)
    {
        if (!opened) return fail(ERR_DEVICE_NOT_CONNECTED, "device not open");
        if (output == NULL) return fail(ERR_NULL_PARAMETER, "null output");
        *(ULONG *)output = 12600;
        return NOERR;
    }
    if (!connected || id != CHANNEL_ID) return fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
    switch (ioctlId)
    {
        case 1: case 2: case 7: case 9: case 10:
            return NOERR;
        case 8:
            qCount = 0;
            return NOERR;
        case 4:
            if (in == NULL || out == NULL || in->NumOfBytes < 1 || out->BytePtr == NULL) return fail(ERR_NULL_PARAMETER, "5-baud init needs address and key buffer");
            initDone = in->BytePtr[0] == ECU_ADDRESS;
            qCount = 0;
            if (!initDone)
            {
                out->NumOfBytes = 0;
                return fail(ERR_TIMEOUT, "no ECU answer to 5-baud init");
            }
            out->BytePtr[0] = 0x08;
            out->BytePtr[1] = 0x08;
            out->NumOfBytes = 2;
            return NOERR;
    }
    return fail(ERR_INVALID_IOCTL_ID, "ioctl not supported");
}

RESULT PassThruReadVersion(ULONG deviceId, char *firmware, char *dll, char *api)
{
    if (!opened || deviceId != DEVICE_ID) return fail(ERR_INVALID_DEVICE_ID, "device not open");
    if (firmware) strcpy(firmware, "stub-1.0");
    if (dll) strcpy(dll, "stub-1.0");
    if (api) strcpy(api, "04.04");
    return NOERR;
}

RESULT PassThruGetLastError(char *text)
{
    if (text == NULL) return ERR_NULL_PARAMETER;
    strcpy(text, lastError);
    return NOERR;
}
