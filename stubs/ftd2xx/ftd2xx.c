/* Stand-in for the native FTDI D2XX driver (FTD2XX.DLL) and the devices on its bus: it holds
 * loopback FTDI devices, each echoing what is written to it back into its own receive queue, with
 * the modem lines wired as a loopback plug (RTS -> CTS, DTR -> DSR and DCD).
 * The devices come from the environment variable FTD2XX_DEVICES, read at the first call:
 * "serial|description|location|comport;..." (location and COM port number are optional).
 * Only the entry points CommFtdi imports are here. A Windows event cannot be signalled from here,
 * so FT_SetEventNotification only records its mask. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <time.h>

enum { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR,
       FT_INSUFFICIENT_RESOURCES, FT_INVALID_PARAMETER, FT_INVALID_BAUD_RATE };

#define MAX_DEV 8
#define QUEUE 65536
#define FT_OPEN_BY_SERIAL_NUMBER 1
#define FT_OPEN_BY_DESCRIPTION 2
#define FT_OPEN_BY_LOCATION 4
#define EVENT_RXCHAR 1
#define EVENT_MODEM_STATUS_CHANGE 2

typedef struct {
  char serial[16], desc[64];
  uint32_t loc;
  int comport, open;
  uint32_t read_to, write_to, baud, events, event_mask;
  uint8_t latency, word, stop, parity, dtr, rts, brk;
  uint8_t rx[QUEUE];
  uint32_t rx_count;
  pthread_cond_t cond;
} device;

static device devs[MAX_DEV];
static uint32_t dev_count;
static int loaded;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void load(void)
{
  if (loaded)
    return;
  loaded = 1;
  const char *env = getenv("FTD2XX_DEVICES");
  if (!env)
    return;
  char *list = strdup(env), *save = NULL;
  for (char *item = strtok_r(list, ";", &save); item && dev_count < MAX_DEV; item = strtok_r(NULL, ";", &save))
  {
    device *d = &devs[dev_count++];
    char *field[4] = { item, NULL, NULL, NULL };
    for (int i = 1; i < 4 && field[i - 1]; i++)
      if ((field[i] = strchr(field[i - 1], '|')) != NULL)
        *field[i]++ = 0;
    strncpy(d->serial, field[0], sizeof(d->serial) - 1);
    strncpy(d->desc, field[1] ? field[1] : "", sizeof(d->desc) - 1);
    d->loc = field[2] ? (uint32_t)strtoul(field[2], NULL, 0) : 0;
    d->comport = field[3] ? atoi(field[3]) : -1;
    pthread_cond_init(&d->cond, NULL);
  }
  free(list);
}

/* Handles are pointers into the device table; only an open device's handle is valid. */
static device *dev_of(void *h)
{
  device *d = h;
  if (d < devs || d >= devs + dev_count || !d->open)
    return NULL;
  return d;
}

static int open_dev(device *d, void **handle)
{
  if (d->open)
    return FT_DEVICE_NOT_OPENED;
  d->open = 1;
  d->rx_count = 0;
  d->events = 0;
  d->read_to = d->write_to = 0;
  d->latency = 16;
  d->dtr = d->rts = 0;
  *handle = d;
  return FT_OK;
}

#define LOCKED(body) do { pthread_mutex_lock(&lock); load(); body; pthread_mutex_unlock(&lock); } while (0)
#define WITH_DEV(h, body) do { int st_ = FT_OK; LOCKED(device *d = dev_of(h); if (!d) st_ = FT_INVALID_HANDLE; else { body; }); return st_; } while (0)

int FT_CreateDeviceInfoList(uint32_t *numdevs)
{
  LOCKED(*numdevs = dev_count);
  return FT_OK;
}

int FT_GetDeviceInfoDetail(uint32_t index, uint32_t *flags, uint32_t *type, uint32_t *id, uint32_t *locid,
                           char *serial, char *desc, void **handle)
{
  int st = FT_OK;
  LOCKED(
    if (index >= dev_count)
      st = FT_DEVICE_NOT_FOUND;
    else
    {
      device *d = &devs[index];
      *flags = d->open ? 1 : 0;
      *type = 5;            /* a full-speed USB UART chip */
      *id = 0x04036001;     /* vendor and product ID of such a chip */
      *locid = d->loc;
      memcpy(serial, d->serial, sizeof(d->serial));
      memcpy(desc, d->desc, sizeof(d->desc));
      *handle = d->open ? d : NULL;
    });
  return st;
}

/* The first argument is a string, or with FT_OPEN_BY_LOCATION the location number itself. */
int FT_OpenEx(void *arg, uint32_t flags, void **handle)
{
  int st = FT_DEVICE_NOT_FOUND;
  LOCKED(
    for (uint32_t i = 0; i < dev_count; i++)
    {
      device *d = &devs[i];
      int match = flags == FT_OPEN_BY_LOCATION ? d->loc != 0 && d->loc == (uint32_t)(uintptr_t)arg
                : flags == FT_OPEN_BY_SERIAL_NUMBER ? arg && strcmp(arg, d->serial) == 0
                : flags == FT_OPEN_BY_DESCRIPTION ? arg && strcmp(arg, d->desc) == 0 : 0;
      if (match)
      {
        st = open_dev(d, handle);
        break;
      }
    });
  return st;
}

int FT_Close(void *h)
{
  WITH_DEV(h, d->open = 0; pthread_cond_broadcast(&d->cond));
}

/* Waits until the requested count is queued or the read timeout (0 = none) passes, then takes
 * what there is. */
int FT_Read(void *h, uint8_t *buf, uint32_t want, uint32_t *got)
{
  WITH_DEV(h,
    struct timespec end;
    clock_gettime(CLOCK_REALTIME, &end);
    end.tv_sec += d->read_to / 1000;
    end.tv_nsec += (long)(d->read_to % 1000) * 1000000;
    if (end.tv_nsec >= 1000000000) { end.tv_sec++; end.tv_nsec -= 1000000000; }
    int rc = 0;
    while (d->open && d->rx_count < want && rc != ETIMEDOUT)
      rc = d->read_to ? pthread_cond_timedwait(&d->cond, &lock, &end) : pthread_cond_wait(&d->cond, &lock);
    uint32_t n = d->rx_count < want ? d->rx_count : want;
    memcpy(buf, d->rx, n);
    memmove(d->rx, d->rx + n, d->rx_count - n);
    d->rx_count -= n;
    *got = n;
    if (!d->open) st_ = FT_IO_ERROR);
}

int FT_Write(void *h, const uint8_t *buf, uint32_t size, uint32_t *put)
{
  WITH_DEV(h,
    uint32_t n = size < QUEUE - d->rx_count ? size : QUEUE - d->rx_count;
    memcpy(d->rx + d->rx_count, buf, n);
    d->rx_count += n;
    *put = n;
    if (n)
      d->events |= EVENT_RXCHAR;
    pthread_cond_broadcast(&d->cond));
}

int FT_SetTimeouts(void *h, uint32_t rd, uint32_t wr) { WITH_DEV(h, d->read_to = rd; d->write_to = wr); }

int FT_GetComPortNumber(void *h, int32_t *port) { WITH_DEV(h, *port = d->comport); }

int FT_SetBaudRate(void *h, uint32_t baud)
{
  WITH_DEV(h, if (baud == 0) st_ = FT_INVALID_BAUD_RATE; else d->baud = baud);
}

int FT_SetDataCharacteristics(void *h, uint8_t word, uint8_t stop, uint8_t parity)
{
  WITH_DEV(h,
    if ((word != 7 && word != 8) || (stop != 0 && stop != 2) || parity > 4)
      st_ = FT_INVALID_PARAMETER;
    else { d->word = word; d->stop = stop; d->parity = parity; });
}

int FT_SetBreakOn(void *h) { WITH_DEV(h, d->brk = 1); }
int FT_SetBreakOff(void *h) { WITH_DEV(h, d->brk = 0); }

static void set_line(device *d, uint8_t *line, uint8_t value)
{
  if (*line != value)
    d->events |= EVENT_MODEM_STATUS_CHANGE;
  *line = value;
}

int FT_SetDtr(void *h) { WITH_DEV(h, set_line(d, &d->dtr, 1)); }
int FT_ClrDtr(void *h) { WITH_DEV(h, set_line(d, &d->dtr, 0)); }
int FT_SetRts(void *h) { WITH_DEV(h, set_line(d, &d->rts, 1)); }
int FT_ClrRts(void *h) { WITH_DEV(h, set_line(d, &d->rts, 0)); }

/* Low byte: CTS 0x10, DSR 0x20, DCD 0x80 looped back from RTS and DTR; second byte: line status,
 * with break interrupt 0x10 while a break is sent. */
int FT_GetModemStatus(void *h, uint32_t *status)
{
  WITH_DEV(h, *status = (d->rts ? 0x10 : 0) | (d->dtr ? 0xA0 : 0) | (d->brk ? 0x1000 : 0));
}

int FT_GetQueueStatus(void *h, uint32_t *rx) { WITH_DEV(h, *rx = d->rx_count); }

/* The event status reports what happened since the last call and is then cleared. */
int FT_GetStatus(void *h, uint32_t *rx, uint32_t *tx, uint32_t *events)
{
  WITH_DEV(h, *rx = d->rx_count; *tx = 0; *events = d->events; d->events = 0);
}

int FT_SetLatencyTimer(void *h, uint8_t latency) { WITH_DEV(h, d->latency = latency); }
int FT_GetLatencyTimer(void *h, uint8_t *latency) { WITH_DEV(h, *latency = d->latency); }

int FT_SetEventNotification(void *h, uint32_t mask, void *event) { WITH_DEV(h, d->event_mask = mask); }

/* Bit 1 clears the receive queue; nothing waits in a transmit queue (bit 2) here. */
int FT_Purge(void *h, uint32_t mask) { WITH_DEV(h, if (mask & 1) d->rx_count = 0); }
