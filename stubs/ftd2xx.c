/*
 * Stand-in for the FTDI D2XX driver (FTD2XX.dll), built as libFTD2XX.so for Mono.
 * It is not the driver: it stands for one attached device with a loopback plug, so that
 * LORRIVEX.Comms.USB.Device can run without hardware. Bytes written are queued for reading
 * (held while input is stopped), RTS reads back as CTS and DTR as DSR, the EEPROM user area
 * keeps what was written, and settings calls keep their values. The device is index 0 and its
 * handle is DEVICE_HANDLE. Only the functions that Device calls are exported, in D2XX's forms
 * with 32-bit handles.
 */
#include <pthread.h>
#include <string.h>

#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define FT_INVALID_PARAMETER 6

#define FT_OPEN_BY_SERIAL_NUMBER 1
#define FT_OPEN_BY_DESCRIPTION 2

#define FT_PURGE_RX 1
#define FT_PURGE_TX 2

#define MODEM_CTS 0x10
#define MODEM_DSR 0x20

#define DEVICE_SERIAL "LB000001"
#define DEVICE_DESCRIPTION "USB Loopback"
#define DEVICE_TYPE 0u               /* FT_DEVICE_BM */
#define DEVICE_ID 0x04036001u        /* vendor 0403, product 6001 */
#define DEVICE_HANDLE 0x1001u

#define QUEUE_SIZE 65536
#define EEPROM_UA_SIZE 64

typedef unsigned int DWORD;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned char rx[QUEUE_SIZE];   /* what can be read */
static DWORD rx_count;
static unsigned char held[QUEUE_SIZE]; /* written while input is stopped */
static DWORD held_count;
static int input_stopped;
static int rts, dtr, brk;
static unsigned char eeprom[EEPROM_UA_SIZE];
static DWORD eeprom_count;
static DWORD baud_rate, divisor, read_timeout, write_timeout, retry_count;
static unsigned char word_length, stop_bits, parity, xon, xoff;
static unsigned char event_char, event_char_end, error_char, error_char_end;
static unsigned short flow_control;

static DWORD append(unsigned char *queue, DWORD *count, const unsigned char *data, DWORD length)
{
    if (length > QUEUE_SIZE - *count)
        length = QUEUE_SIZE - *count;
    memcpy(queue + *count, data, length);
    *count += length;
    return length;
}

DWORD FT_Open(int index, DWORD *handle)
{
    if (index != 0)
        return FT_DEVICE_NOT_FOUND;
    *handle = DEVICE_HANDLE;
    return FT_OK;
}

DWORD FT_OpenEx(const char *arg, DWORD flags, DWORD *handle)
{
    if ((flags == FT_OPEN_BY_SERIAL_NUMBER && strcmp(arg, DEVICE_SERIAL) == 0)
        || (flags == FT_OPEN_BY_DESCRIPTION && strcmp(arg, DEVICE_DESCRIPTION) == 0))
        return FT_Open(0, handle);
    return FT_DEVICE_NOT_FOUND;
}

DWORD FT_Close(DWORD handle)
{
    return handle == DEVICE_HANDLE ? FT_OK : FT_INVALID_HANDLE;
}

/* A call on the device: checks the handle, then runs its body under the lock and answers FT_OK. */
#define DEVICE_CALL(name, params, ...) \
    DWORD name params \
    { \
        if (handle != DEVICE_HANDLE) \
            return FT_INVALID_HANDLE; \
        pthread_mutex_lock(&lock); \
        __VA_ARGS__; \
        pthread_mutex_unlock(&lock); \
        return FT_OK; \
    }

DEVICE_CALL(FT_Read, (DWORD handle, unsigned char *buffer, DWORD toRead, DWORD *read),
    if (toRead > rx_count)
        toRead = rx_count;
    memcpy(buffer, rx, toRead);
    memmove(rx, rx + toRead, rx_count - toRead);
    rx_count -= toRead;
    *read = toRead)

DEVICE_CALL(FT_Write, (DWORD handle, const unsigned char *buffer, DWORD toWrite, DWORD *written),
    if (input_stopped)
        *written = append(held, &held_count, buffer, toWrite);
    else
        *written = append(rx, &rx_count, buffer, toWrite))

DEVICE_CALL(FT_Purge, (DWORD handle, DWORD mask),
    if (mask & FT_PURGE_RX)
        rx_count = 0;
    if (mask & FT_PURGE_TX)
        held_count = 0)

DWORD FT_ResetDevice(DWORD handle)
{
    return FT_Purge(handle, FT_PURGE_RX | FT_PURGE_TX);
}

/* Bytes held while input is stopped are reported as the transmit queue. */
DEVICE_CALL(FT_GetQueueStatus, (DWORD handle, DWORD *rxCount), *rxCount = rx_count)
DEVICE_CALL(FT_GetStatus, (DWORD handle, DWORD *rxCount, DWORD *txCount, DWORD *eventStatus),
    *rxCount = rx_count; *txCount = held_count; *eventStatus = 0)
DEVICE_CALL(FT_StopInTask, (DWORD handle), input_stopped = 1)
DEVICE_CALL(FT_RestartInTask, (DWORD handle),
    input_stopped = 0;
    append(rx, &rx_count, held, held_count);
    held_count = 0)
DEVICE_CALL(FT_GetModemStatus, (DWORD handle, DWORD *modemStatus),
    *modemStatus = (rts ? MODEM_CTS : 0) | (dtr ? MODEM_DSR : 0))

/* Settings keep their values. */
DEVICE_CALL(FT_SetRts, (DWORD handle), rts = 1)
DEVICE_CALL(FT_ClrRts, (DWORD handle), rts = 0)
DEVICE_CALL(FT_SetDtr, (DWORD handle), dtr = 1)
DEVICE_CALL(FT_ClrDtr, (DWORD handle), dtr = 0)
DEVICE_CALL(FT_SetBreakOn, (DWORD handle), brk = 1)
DEVICE_CALL(FT_SetBreakOff, (DWORD handle), brk = 0)
DEVICE_CALL(FT_SetBaudRate, (DWORD handle, DWORD rate), baud_rate = rate)
DEVICE_CALL(FT_SetDivisor, (DWORD handle, unsigned short value), divisor = value)
DEVICE_CALL(FT_SetDataCharacteristics, (DWORD handle, unsigned char bits, unsigned char stop, unsigned char par),
    word_length = bits; stop_bits = stop; parity = par)
DEVICE_CALL(FT_SetFlowControl, (DWORD handle, unsigned short flow, unsigned char on, unsigned char off),
    flow_control = flow; xon = on; xoff = off)
DEVICE_CALL(FT_SetChars, (DWORD handle, unsigned char ev, unsigned char evEnd, unsigned char err, unsigned char errEnd),
    event_char = ev; event_char_end = evEnd; error_char = err; error_char_end = errEnd)
DEVICE_CALL(FT_SetTimeouts, (DWORD handle, DWORD readMs, DWORD writeMs), read_timeout = readMs; write_timeout = writeMs)
DEVICE_CALL(FT_SetResetPipeRetryCount, (DWORD handle, DWORD count), retry_count = count)
DEVICE_CALL(FT_ResetPort, (DWORD handle), )
DEVICE_CALL(FT_CyclePort, (DWORD handle), )

DWORD FT_GetDeviceInfo(DWORD handle, DWORD *type, DWORD *id, char *serial, char *description, void *dummy)
{
    (void)dummy;
    if (handle != DEVICE_HANDLE)
        return FT_INVALID_HANDLE;
    *type = DEVICE_TYPE;
    *id = DEVICE_ID;
    strcpy(serial, DEVICE_SERIAL);           /* the caller's buffer holds 16 bytes */
    strcpy(description, DEVICE_DESCRIPTION); /* and 64 here */
    return FT_OK;
}

DWORD FT_EE_UAWrite(DWORD handle, const unsigned char *data, DWORD length)
{
    if (handle != DEVICE_HANDLE)
        return FT_INVALID_HANDLE;
    if (length > EEPROM_UA_SIZE)
        return FT_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    memcpy(eeprom, data, length);
    eeprom_count = length;
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

DEVICE_CALL(FT_EE_UARead, (DWORD handle, unsigned char *data, DWORD length, DWORD *read),
    if (length > eeprom_count)
        length = eeprom_count;
    memcpy(data, eeprom, length);
    *read = length)
