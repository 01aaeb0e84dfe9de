/*
 * Stand-in for the native X800 instrument driver (X800.dll / libX800.so), the library behind the
 * X800* P/Invoke calls of DeviceManager.DeviceCommunicationWrapper (client side) and of
 * SimulatorWrapperDll.Module1 (server side of the device simulator). The real driver talks
 * to the instrument over USB serial or to a simulator over a named pipe; no device exists here,
 * so this library keeps the instrument's registers in memory:
 *   - every port name has its own bank of holding and input registers (BANK_SIZE each);
 *   - a server started in this process (X800StartupServer) owns one port name; a client opened on
 *     that port name is linked to it: its register requests are served by the server's run loop
 *     (X800RunServer), which calls the callbacks the server registered, as the driver's link would;
 *     a client on any other port works on that port's bank;
 *   - a named-pipe client (X800CreateNamedPipeVersion) needs a running server on its port name,
 *     a serial client opens any port name.
 * Strings of the client side are UTF-16 (C# char*), those of the server side ANSI (sbyte*).
 *
 * Exports (C calling convention; "h" is the handle returned by X800Create*):
 *   client side (DeviceCommunicationWrapper):
 *     void*  X800Create(void)                           serial/USB client instance
 *     void*  X800CreateNamedPipeVersion(void)           named-pipe (simulator) client instance
 *     void   X800Destroy(void* h)
 *     void   X800ListAvailableNamedPipes(uint16_t* buf, int lenChars)   "name\n" per running server
 *     void   X800ListAvailableUSBComPorts(uint16_t* buf, int lenChars)  "port|serial\n" per instrument (none here)
 *     void   X800SetTimeout(void* h, int ms)        int X800GetTimeout(void* h)      (default 1000)
 *     void   X800SetPollDelay(void* h, int ms)      int X800GetPollDelay(void* h)    (default 0)
 *     void   X800SetRetryCount(void* h, int count)  int X800GetRetryCount(void* h)   (default 0)
 *     int    X800Open(void* h, const uint16_t* port, int baud, int databits, int stopbits, int parity)
 *     int    X800IsOpen(void* h)                    1 open, 0 closed
 *     int    X800Close(void* h)
 *     int    X800ReadInputRegisters(void* h, int start, int16_t* buf, int count)
 *     int    X800ReadHoldingRegisters(void* h, int start, int16_t* buf, int count)
 *     int    X800WriteHoldingRegisters(void* h, int start, const int16_t* buf, int count)
 *     int    X800CustomFunction(void* h, int fc, const uint8_t* req, int reqSize, uint8_t* resp, int* respSize)
 *               function 100 = firmware upload: request = 2-byte big-endian packet index, then
 *               index 0 (BEGIN) size/load address/entry address as 4-byte big-endian words, or a
 *               data chunk, or nothing (END); reply = 2-byte big-endian index of the next packet.
 *               Only the bank of a port without a server answers it.
 *     int    X800ReadTemperatureFromCalibrationPlate(void)   tenths of a degree, or an error code: the
 *               plate sits in the instrument of the client opened last (its bank, or the server
 *               it is linked to), which reads it as its manifold temperature, input register
 *               MBI_MM_THERM_A; no plate without an open client or a reading above zero
 *     const uint16_t* X800HumanReadableError(int code)       text of a result code
 *   server side (SimulatorWrapperDll.Module1), one server per process:
 *     typedef int (*X800TableCallback)(int startRef, int16_t* regArr, int refCnt)   non-zero = success
 *     int    X800StartupServer(const char* port, int useNamedPipe, X800TableCallback readHolding,
 *                              X800TableCallback writeHolding, X800TableCallback readInput,
 *                              char* errMsg, int errMsgLen)
 *     int    X800RunServer(void)        serves client requests until X800ShutdownServer
 *     int    X800ShutdownServer(void)
 *     int    X800LoadRegisters(const int16_t* holding, int holdingCount, const int16_t* input, int inputCount)
 *     int    X800GetRegisters(int16_t* holding, int holdingCount, int16_t* input, int inputCount)
 *     int    X800LoadHoldingRegisters(int start, const int16_t* regs, int count)
 *     int    X800LoadInputRegisters(int start, const int16_t* regs, int count)
 *   A read request gives the callback the server's table values to fill in; what it returns is
 *   kept in the table and sent to the client. A write request reaches the callback and, when it
 *   succeeds, the table.
 * Result codes: 0 = success; negative = driver/instrument errors (see X800HumanReadableError);
 * positive = system errors (errno).
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define BANK_SIZE 256
#define NAME_SIZE 256
#define FW_FUNCTION 100
#define MBI_MM_THERM_A 24

#define X800_OK 0
#define X800_ERR_NOT_OPEN (-1)
#define X800_ERR_ILLEGAL_ADDRESS (-2)
#define X800_ERR_TIMEOUT (-3)
#define X800_ERR_INVALID_HANDLE (-4)
#define X800_ERR_NO_SERVER (-5)
#define X800_ERR_NO_CALIBRATION_PLATE (-6)
#define X800_ERR_ILLEGAL_FUNCTION (-7)
#define X800_ERR_SERVER_RUNNING (-8)
#define X800_ERR_SERVER_NOT_STARTED (-9)
#define X800_ERR_ILLEGAL_VALUE (-10)
#define X800_ERR_DEVICE_FAILURE (-11)

typedef int (*X800TableCallback)(int startRef, int16_t *regArr, int refCnt);

typedef struct Bank {
    char name[NAME_SIZE];
    int16_t holding[BANK_SIZE];
    int16_t input[BANK_SIZE];
    /* firmware upload state */
    int fwActive;
    uint32_t fwSize, fwReceived;
    uint16_t fwNextPacket;
    struct Bank *next;
} Bank;

typedef struct {
    int isPipe;
    int open;
    char port[NAME_SIZE];
    int timeoutMS, pollDelayMS, retryCount;
} Client;

enum { REQ_READ_HOLDING, REQ_WRITE_HOLDING, REQ_READ_INPUT };
enum { REQ_PENDING, REQ_TAKEN, REQ_DONE };

typedef struct {
    int kind, start, count, state, result;
    unsigned long seq;
    int16_t regs[BANK_SIZE];
} Request;

static struct {
    int started, stopRequested, running, isPipe;
    char port[NAME_SIZE];
    int16_t holding[BANK_SIZE];
    int16_t input[BANK_SIZE];
    X800TableCallback readHolding, writeHolding, readInput;
    Request *request;
    unsigned long seq;
} server;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static Bank *banks = NULL;
/* the client opened last: the instrument that holds the calibration plate */
static Client *lastOpened = NULL;

/* ---- strings ---------------------------------------------------------------------------- */

static void utf16ToUtf8(const uint16_t *src, char *dst, int size) {
    int n = 0;
    for (; src && *src && n < size - 3; src++) {
        uint32_t c = *src;
        if (c < 0x80) {
            dst[n++] = (char)c;
        } else if (c < 0x800) {
            dst[n++] = (char)(0xC0 | (c >> 6));
            dst[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            dst[n++] = (char)(0xE0 | (c >> 12));
            dst[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            dst[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    dst[n] = 0;
}

/* Appends the UTF-8/ANSI text to a NUL-terminated UTF-16 buffer of lenChars characters. */
static void appendUtf16(uint16_t *dst, int lenChars, const char *text) {
    int n = 0;
    while (n < lenChars - 1 && dst[n]) n++;
    for (const unsigned char *s = (const unsigned char *)text; *s && n < lenChars - 1; s++) {
        uint32_t c = *s;
        if (c >= 0xE0 && s[1] && s[2]) { c = ((c & 0x0F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F); s += 2; }
        else if (c >= 0xC0 && s[1]) { c = ((c & 0x1F) << 6) | (s[1] & 0x3F); s += 1; }
        dst[n++] = (uint16_t)c;
    }
    dst[n] = 0;
}

static const char *errorText(int code) {
    switch (code) {
    case X800_OK: return "No error";
    case X800_ERR_NOT_OPEN: return "The port is not open";
    case X800_ERR_ILLEGAL_ADDRESS: return "Illegal data address";
    case X800_ERR_TIMEOUT: return "Reply time-out: the device did not answer";
    case X800_ERR_INVALID_HANDLE: return "Invalid handle: the port is not configured";
    case X800_ERR_NO_SERVER: return "No simulator is listening on this pipe";
    case X800_ERR_NO_CALIBRATION_PLATE: return "No calibration plate is connected";
    case X800_ERR_ILLEGAL_FUNCTION: return "Illegal function";
    case X800_ERR_SERVER_RUNNING: return "A server is already running";
    case X800_ERR_SERVER_NOT_STARTED: return "The server is not started";
    case X800_ERR_ILLEGAL_VALUE: return "Illegal data value";
    case X800_ERR_DEVICE_FAILURE: return "Slave device failure";
    default: return code > 0 ? strerror(code) : "Unknown error";
    }
}

const uint16_t *X800HumanReadableError(int code) {
    static __thread uint16_t text[256];
    text[0] = 0;
    appendUtf16(text, 256, errorText(code));
    return text;
}

/* ---- banks and the server (call with the lock held) ----------------------------------- */

static Bank *bankFor(const char *name) {
    for (Bank *b = banks; b; b = b->next)
        if (strcasecmp(b->name, name) == 0) return b;
    Bank *b = calloc(1, sizeof(Bank));
    if (!b) return NULL;
    strncpy(b->name, name, NAME_SIZE - 1);
    b->next = banks;
    banks = b;
    return b;
}

static int serverOn(const char *port) {
    return server.started && strcasecmp(server.port, port) == 0;
}

static int inRange(int start, int count) {
    return start >= 0 && count >= 0 && start + count <= BANK_SIZE;
}

/* Hands a register request to the server's run loop and waits up to the client's time-out. */
static int serverRequest(Client *c, int kind, int start, int16_t *regs, int count) {
    Request r;
    struct timespec until;
    int result;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += c->timeoutMS / 1000;
    until.tv_nsec += (long)(c->timeoutMS % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }

    memset(&r, 0, sizeof(r));
    r.kind = kind;
    r.start = start;
    r.count = count;
    if (kind == REQ_WRITE_HOLDING) memcpy(r.regs, regs, sizeof(int16_t) * count);

    /* one request at a time on the link */
    while (server.request && serverOn(c->port))
        if (pthread_cond_timedwait(&changed, &lock, &until) == ETIMEDOUT) return X800_ERR_TIMEOUT;
    if (!serverOn(c->port)) return X800_ERR_NO_SERVER;

    r.seq = ++server.seq;
    r.state = REQ_PENDING;
    server.request = &r;
    pthread_cond_broadcast(&changed);
    while (r.state != REQ_DONE && serverOn(c->port) && server.request == &r)
        if (pthread_cond_timedwait(&changed, &lock, &until) == ETIMEDOUT) break;

    if (r.state == REQ_DONE) {
        result = r.result;
        if (result == X800_OK && kind != REQ_WRITE_HOLDING) memcpy(regs, r.regs, sizeof(int16_t) * count);
    } else {
        result = serverOn(c->port) ? X800_ERR_TIMEOUT : X800_ERR_NO_SERVER;
    }
    if (server.request == &r) {
        server.request = NULL;
        pthread_cond_broadcast(&changed);
    }
    return result;
}

static Client *client(void *h) { return (Client *)h; }

/* Common path of the three register calls (call with the lock held). */
static int registersLocked(Client *c, int kind, int start, int16_t *buf, int count) {
    int result = X800_OK;
    if (!c->open) {
        result = X800_ERR_NOT_OPEN;
    } else if (serverOn(c->port)) {
        result = serverRequest(c, kind, start, buf, count);
    } else if (c->isPipe) {
        result = X800_ERR_NO_SERVER;
    } else {
        Bank *b = bankFor(c->port);
        if (!b) result = ENOMEM;
        else if (kind == REQ_READ_HOLDING) memcpy(buf, b->holding + start, sizeof(int16_t) * count);
        else if (kind == REQ_READ_INPUT) memcpy(buf, b->input + start, sizeof(int16_t) * count);
        else memcpy(b->holding + start, buf, sizeof(int16_t) * count);
    }
    return result;
}

static int registers(void *h, int kind, int start, int16_t *buf, int count) {
    int result;
    if (!h) return X800_ERR_INVALID_HANDLE;
    if (!buf || !inRange(start, count)) return X800_ERR_ILLEGAL_ADDRESS;
    pthread_mutex_lock(&lock);
    result = registersLocked(client(h), kind, start, buf, count);
    pthread_mutex_unlock(&lock);
    return result;
}

/* ---- client side ------------------------------------------------------------------------- */

static void *createClient(int isPipe) {
    Client *c = calloc(1, sizeof(Client));
    if (!c) return NULL;
    c->isPipe = isPipe;
    c->timeoutMS = 1000;
    return c;
}

void *X800Create(void) { return createClient(0); }

void *X800CreateNamedPipeVersion(void) { return createClient(1); }

void X800Destroy(void *h) {
    if (!h) return;
    pthread_mutex_lock(&lock);
    client(h)->open = 0;
    if (lastOpened == h) lastOpened = NULL;
    pthread_mutex_unlock(&lock);
    free(h);
}

void X800ListAvailableNamedPipes(uint16_t *buf, int lenChars) {
    if (!buf || lenChars <= 0) return;
    buf[0] = 0;
    pthread_mutex_lock(&lock);
    if (server.started && server.isPipe) {
        appendUtf16(buf, lenChars, server.port);
        appendUtf16(buf, lenChars, "\n");
    }
    pthread_mutex_unlock(&lock);
}

void X800ListAvailableUSBComPorts(uint16_t *buf, int lenChars) {
    /* no USB instrument is attached to this stand-in */
    if (buf && lenChars > 0) buf[0] = 0;
}

void X800SetTimeout(void *h, int ms) { if (h) client(h)->timeoutMS = ms; }
int X800GetTimeout(void *h) { return h ? client(h)->timeoutMS : 0; }
void X800SetPollDelay(void *h, int ms) { if (h) client(h)->pollDelayMS = ms; }
int X800GetPollDelay(void *h) { return h ? client(h)->pollDelayMS : 0; }
void X800SetRetryCount(void *h, int count) { if (h) client(h)->retryCount = count; }
int X800GetRetryCount(void *h) { return h ? client(h)->retryCount : 0; }

int X800Open(void *h, const uint16_t *port, int baud, int databits, int stopbits, int parity) {
    Client *c = client(h);
    char name[NAME_SIZE];
    int result = X800_OK;
    (void)baud; (void)databits; (void)stopbits; (void)parity;
    if (!c) return X800_ERR_INVALID_HANDLE;
    utf16ToUtf8(port, name, NAME_SIZE);
    if (!name[0]) return X800_ERR_ILLEGAL_VALUE;
    pthread_mutex_lock(&lock);
    if (c->isPipe && !serverOn(name)) {
        result = X800_ERR_NO_SERVER;
    } else {
        strcpy(c->port, name);
        c->open = 1;
        lastOpened = c;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int X800IsOpen(void *h) {
    int open;
    if (!h) return 0;
    pthread_mutex_lock(&lock);
    open = client(h)->open;
    pthread_mutex_unlock(&lock);
    return open;
}

int X800Close(void *h) {
    if (!h) return X800_ERR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    client(h)->open = 0;
    if (lastOpened == h) lastOpened = NULL;
    pthread_mutex_unlock(&lock);
    return X800_OK;
}

int X800ReadInputRegisters(void *h, int start, int16_t *buf, int count) {
    return registers(h, REQ_READ_INPUT, start, buf, count);
}

int X800ReadHoldingRegisters(void *h, int start, int16_t *buf, int count) {
    return registers(h, REQ_READ_HOLDING, start, buf, count);
}

int X800WriteHoldingRegisters(void *h, int start, const int16_t *buf, int count) {
    return registers(h, REQ_WRITE_HOLDING, start, (int16_t *)buf, count);
}

static uint32_t word32(const uint8_t *p) {
    return ((uint32_t)p[0] << 24) | ((uint32_t)p[1] << 16) | ((uint32_t)p[2] << 8) | p[3];
}

/* The instrument's boot loader: BEGIN, numbered data chunks, END. */
static int firmwarePacket(Bank *b, const uint8_t *req, int reqSize, uint8_t *resp, int *respSize) {
    uint16_t packet;
    if (!req || reqSize < 2 || !resp || !respSize || *respSize < 2) return X800_ERR_ILLEGAL_VALUE;
    packet = (uint16_t)((req[0] << 8) | req[1]);
    if (packet == 0) {
        if (reqSize < 14) return X800_ERR_ILLEGAL_VALUE;
        b->fwActive = 1;
        b->fwSize = word32(req + 2);
        b->fwReceived = 0;
        b->fwNextPacket = 1;
    } else if (!b->fwActive || packet != b->fwNextPacket) {
        /* out of order: ask again for the packet expected */
    } else if (reqSize > 2) {
        if (b->fwReceived + (uint32_t)(reqSize - 2) > b->fwSize) return X800_ERR_ILLEGAL_VALUE;
        b->fwReceived += (uint32_t)(reqSize - 2);
        b->fwNextPacket++;
    } else {
        /* END */
        if (b->fwReceived != b->fwSize) return X800_ERR_ILLEGAL_VALUE;
        b->fwActive = 0;
        b->fwNextPacket++;
    }
    resp[0] = (uint8_t)(b->fwNextPacket >> 8);
    resp[1] = (uint8_t)(b->fwNextPacket & 0xFF);
    *respSize = 2;
    return X800_OK;
}

int X800CustomFunction(void *h, int fc, const uint8_t *req, int reqSize, uint8_t *resp, int *respSize) {
    Client *c = client(h);
    int result;
    if (!c) return X800_ERR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    if (!c->open) {
        result = X800_ERR_NOT_OPEN;
    } else if (serverOn(c->port) || c->isPipe || fc != FW_FUNCTION) {
        /* a simulator server answers no custom functions */
        result = X800_ERR_ILLEGAL_FUNCTION;
    } else {
        Bank *b = bankFor(c->port);
        result = b ? firmwarePacket(b, req, reqSize, resp, respSize) : ENOMEM;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int X800ReadTemperatureFromCalibrationPlate(void) {
    int16_t value = 0;
    int result = X800_ERR_NO_CALIBRATION_PLATE;
    Client reader;
    pthread_mutex_lock(&lock);
    if (lastOpened) {
        /* a copy, as the owner may destroy its client while a server request waits */
        reader = *lastOpened;
        if (registersLocked(&reader, REQ_READ_INPUT, MBI_MM_THERM_A, &value, 1) == X800_OK && value > 0)
            result = value;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* ---- server side ------------------------------------------------------------------------- */

int X800StartupServer(const char *port, int useNamedPipe, X800TableCallback readHolding,
                      X800TableCallback writeHolding, X800TableCallback readInput, char *errMsg, int errMsgLen) {
    int result = X800_OK;
    pthread_mutex_lock(&lock);
    /* a run loop of the last server that is still winding down ends first */
    while (!server.started && server.running) pthread_cond_wait(&changed, &lock);
    if (server.started) {
        result = X800_ERR_SERVER_RUNNING;
    } else if (!port || !port[0]) {
        result = X800_ERR_ILLEGAL_VALUE;
    } else {
        strncpy(server.port, port, NAME_SIZE - 1);
        server.port[NAME_SIZE - 1] = 0;
        server.isPipe = useNamedPipe;
        server.readHolding = readHolding;
        server.writeHolding = writeHolding;
        server.readInput = readInput;
        server.stopRequested = 0;
        server.started = 1;
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    if (errMsg && errMsgLen > 0) {
        strncpy(errMsg, result == X800_OK ? "" : errorText(result), errMsgLen - 1);
        errMsg[errMsgLen - 1] = 0;
    }
    return result;
}

int X800RunServer(void) {
    pthread_mutex_lock(&lock);
    if (!server.started || server.running) {
        int result = server.running ? X800_ERR_SERVER_RUNNING : X800_ERR_SERVER_NOT_STARTED;
        pthread_mutex_unlock(&lock);
        return result;
    }
    server.running = 1;
    while (!server.stopRequested) {
        Request *r = server.request;
        if (!r || r->state != REQ_PENDING) {
            pthread_cond_wait(&changed, &lock);
            continue;
        }
        /* take the request: work on a copy, with the lock released during the callback */
        Request work = *r;
        X800TableCallback callback;
        int ok;
        r->state = REQ_TAKEN;
        if (work.kind == REQ_READ_HOLDING) {
            memcpy(work.regs, server.holding + work.start, sizeof(int16_t) * work.count);
            callback = server.readHolding;
        } else if (work.kind == REQ_READ_INPUT) {
            memcpy(work.regs, server.input + work.start, sizeof(int16_t) * work.count);
            callback = server.readInput;
        } else {
            callback = server.writeHolding;
        }
        pthread_mutex_unlock(&lock);
        ok = callback ? callback(work.start, work.regs, work.count) : 1;
        pthread_mutex_lock(&lock);
        if (ok) {
            if (work.kind == REQ_READ_INPUT) memcpy(server.input + work.start, work.regs, sizeof(int16_t) * work.count);
            else memcpy(server.holding + work.start, work.regs, sizeof(int16_t) * work.count);
        }
        /* the client may have given up (time-out) meanwhile */
        if (server.request && server.request->seq == work.seq) {
            memcpy(server.request->regs, work.regs, sizeof(int16_t) * work.count);
            server.request->result = ok ? X800_OK : X800_ERR_DEVICE_FAILURE;
            server.request->state = REQ_DONE;
        }
        pthread_cond_broadcast(&changed);
    }
    server.running = 0;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return X800_OK;
}

int X800ShutdownServer(void) {
    int result = X800_OK;
    pthread_mutex_lock(&lock);
    if (!server.started) result = X800_ERR_SERVER_NOT_STARTED;
    server.started = 0;
    server.stopRequested = 1;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return result;
}

static int copyTable(int16_t *table, int start, int16_t *regs, int count, int load) {
    if (!regs || !inRange(start, count)) return X800_ERR_ILLEGAL_ADDRESS;
    pthread_mutex_lock(&lock);
    if (load) memcpy(table + start, regs, sizeof(int16_t) * count);
    else memcpy(regs, table + start, sizeof(int16_t) * count);
    pthread_mutex_unlock(&lock);
    return X800_OK;
}

int X800LoadRegisters(const int16_t *holding, int holdingCount, const int16_t *input, int inputCount) {
    int result = copyTable(server.holding, 0, (int16_t *)holding, holdingCount, 1);
    return result != X800_OK ? result : copyTable(server.input, 0, (int16_t *)input, inputCount, 1);
}

int X800GetRegisters(int16_t *holding, int holdingCount, int16_t *input, int inputCount) {
    int result = copyTable(server.holding, 0, holding, holdingCount, 0);
    return result != X800_OK ? result : copyTable(server.input, 0, input, inputCount, 0);
}

int X800LoadHoldingRegisters(int start, const int16_t *regs, int count) {
    return copyTable(server.holding, start, (int16_t *)regs, count, 1);
}

int X800LoadInputRegisters(int start, const int16_t *regs, int count) {
    return copyTable(server.input, start, (int16_t *)regs, count, 1);
}
