/*
 * Stand-in, not part of the library: Windows' hid.dll, setupapi.dll and kernel32.dll as far as
 * SetupApi, HidUsb and Gps12rTargetHid call them, and the GPS12r units behind them.
 * The build puts it in the output folder as libhid.so, with libsetupapi.so and libkernel32.so
 * linked to it, so that Mono's P/Invokes of all three names share this one state.
 * Each unit holds an XDATA space and flash pages of 64 KiB, a memory table of 10 XDATA
 * addresses and a base-info block, and answers the unit's feature-report protocol from them.
 * One HID device of another VID/PID is always present. Tests and tries drive the stand-in
 * through the gps12stub_* functions; the library never calls them.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID guid; uint32_t devInst; uintptr_t reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize; GUID guid; uint32_t flags; uintptr_t reserved; } SP_DEVICE_INTERFACE_DATA;

#define MAX_UNITS 8
#define FOREIGN MAX_UNITS            /* device id of the foreign HID device */
#define PAGES 8                      /* page 0 is XDATA, 1..7 are flash pages */
#define MEM_SIZE 0x10000
#define SECTOR 0x2000                /* flash erase unit */
#define REPORT_LEN 64                /* report id, status or command, 62 data bytes */
#define DATA_LEN (REPORT_LEN - 2)
#define PAGE_BOOT 1                  /* the flash user store sits at 0x8000 of this page */
#define USTORE_TZ 762                /* time-zone byte of the user store */
#define MAX_HANDLES 4096
#define HANDLE_BASE 0x47500000
#define DIGCF_ALLCLASSES 0x04
#define DIGCF_DEVICEINTERFACE 0x10
#define CR_NO_SUCH_DEVNODE 0x0D

static const GUID hid_guid = { 0x4d1e55b2, 0xf16f, 0x11cf, { 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const uint16_t table_base[10] = { 0x1000, 0x1200, 0x1300, 0x1700, 0x1710, 0x1720, 0x1730, 0x1740, 0x1750, 0x1760 };

struct unit {
	int present;
	unsigned gen;                    /* new at plugging and at reset: older handles stop answering */
	uint8_t mem[PAGES][MEM_SIZE];
	uint16_t table[10];
	uint8_t baseinfo[DATA_LEN];
	uint8_t tz;                      /* last time-zone byte written to either user store */
	int cmd, page;                   /* transfer under way: command, page, address, bytes left */
	unsigned addr, left;
};

static struct unit units[MAX_UNITS];
static struct { int unit; unsigned gen; } handles[MAX_HANDLES];
static int handles_used;
static unsigned gen_counter;

struct devset { int count; int dev[MAX_UNITS + 1]; };

static int present(int dev) { return dev == FOREIGN || (dev >= 0 && dev < MAX_UNITS && units[dev].present); }

static void dev_path(int dev, char *out)
{
	if (dev == FOREIGN)
		strcpy(out, "\\\\?\\hid#vid_046d&pid_c077#7&1f3e2a&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}");
	else
		sprintf(out, "\\\\?\\hid#vid_10c4&pid_8a5f#7&2b%04x&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", dev);
}

static void dev_id(int dev, char *out)
{
	if (dev == FOREIGN)
		strcpy(out, "USB\\VID_046D&PID_C077\\5&1F3E2A&0&1");
	else
		sprintf(out, "USB\\VID_10C4&PID_8A5F\\GPS12R%04X", dev);
}

/* UTF-16 (as Windows' W functions take and give) to and from ASCII */
static void to_wide(const char *s, uint16_t *w) { while ((*w++ = (uint8_t)*s++)); }
static int wide_eq(const uint16_t *w, const char *s) { while (*s && *w == (uint8_t)*s) { w++; s++; } return !*s && !*w; }

static struct unit *unit_of(void *handle)
{
	long i = (long)(intptr_t)handle - HANDLE_BASE;
	if (i < 0 || i >= handles_used)
		return NULL;
	struct unit *u = &units[handles[i].unit];
	return (u->present && u->gen == handles[i].gen) ? u : NULL;
}

static void store(struct unit *u, int page, unsigned addr, uint8_t value)
{
	addr &= 0xFFFF;
	u->mem[page][addr] = value;
	if ((page == 0 && addr == (unsigned)(u->table[2] + USTORE_TZ) % MEM_SIZE) || (page == PAGE_BOOT && addr == 0x8000 + USTORE_TZ))
		u->tz = value;
}

/* ---- kernel32.dll ---- */

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *templ)
{
	char path[128];
	for (int dev = 0; dev < MAX_UNITS; dev++) {
		dev_path(dev, path);
		if (units[dev].present && wide_eq(name, path) && handles_used < MAX_HANDLES) {
			handles[handles_used].unit = dev;
			handles[handles_used].gen = units[dev].gen;
			return (void *)(intptr_t)(HANDLE_BASE + handles_used++);
		}
	}
	return (void *)(intptr_t)-1;
}

/* ---- hid.dll ---- */

void HidD_GetHidGuid(GUID *guid) { *guid = hid_guid; }

BOOL HidD_SetFeature(void *handle, const uint8_t *rep, int len)
{
	struct unit *u = unit_of(handle);
	if (!u || len != REPORT_LEN)
		return 0;

	if ((u->cmd == 3 || u->cmd == 5) && u->left) {   /* a data chunk of a write */
		unsigned n = u->left < DATA_LEN ? u->left : DATA_LEN;
		for (unsigned i = 0; i < n; i++)
			store(u, u->page, u->addr + i, rep[2 + i]);
		u->addr += n;
		u->left -= n;
		return 1;
	}

	int page = rep[2];
	unsigned addr = (rep[3] << 8) | rep[4];
	u->cmd = 0;
	switch (rep[1]) {
	case 1:  /* leave remote mode */
		return 1;
	case 9:  /* memory table */
	case 10: /* base info */
		u->cmd = rep[1];
		return 1;
	case 2:  /* erase the flash sector holding the address */
		if (page < 1 || page >= PAGES)
			return 0;
		memset(&u->mem[page][addr & ~(SECTOR - 1)], 0xFF, SECTOR);
		return 1;
	case 3: case 4: /* flash page write / read */
	case 5: case 6: /* XDATA write / read */
		if ((rep[1] >= 5) != (page == 0) || page >= PAGES)
			return 0;
		u->cmd = rep[1];
		u->page = page;
		u->addr = addr;
		u->left = (rep[5] << 8) | rep[6];
		return 1;
	case 8:  /* reset: the unit comes back on the bus, its handles must be opened again */
		u->gen = ++gen_counter;
		return 1;
	}
	return 0;
}

BOOL HidD_GetFeature(void *handle, uint8_t *rep, int len)
{
	struct unit *u = unit_of(handle);
	if (!u || len != REPORT_LEN)
		return 0;

	memset(rep, 0, REPORT_LEN);
	if (u->cmd == 9) {
		for (int i = 0; i < 10; i++) {
			rep[2 + 2 * i] = u->table[i] >> 8;
			rep[3 + 2 * i] = (uint8_t)u->table[i];
		}
	} else if (u->cmd == 10) {
		memcpy(rep + 2, u->baseinfo, DATA_LEN);
		rep[11] = u->tz;
	} else if ((u->cmd == 4 || u->cmd == 6) && u->left) {
		unsigned n = u->left < DATA_LEN ? u->left : DATA_LEN;
		for (unsigned i = 0; i < n; i++)
			rep[2 + i] = u->mem[u->page][(u->addr + i) & 0xFFFF];
		u->addr += n;
		u->left -= n;
		return 1;
	} else {
		rep[1] = 0xFF;   /* nothing asked */
		return 1;
	}
	u->cmd = 0;
	return 1;
}

/* ---- setupapi.dll ---- */

void *SetupDiCreateDeviceInfoList(const GUID *guid, void *hwnd) { return calloc(1, sizeof(struct devset)); }

BOOL SetupDiDestroyDeviceInfoList(void *set) { free(set); return 1; }

void *SetupDiGetClassDevsExW(const GUID *guid, const uint16_t *enumerator, void *hwnd, uint32_t flags, void *set, const uint16_t *machine, void *reserved)
{
	struct devset *ds = set ? set : SetupDiCreateDeviceInfoList(NULL, NULL);
	int wanted = (flags & DIGCF_ALLCLASSES) || ((flags & DIGCF_DEVICEINTERFACE) && guid && !memcmp(guid, &hid_guid, sizeof(GUID)));
	for (int dev = 0; wanted && dev <= FOREIGN; dev++)
		if (present(dev))
			ds->dev[ds->count++] = dev;
	return ds;
}

BOOL SetupDiEnumDeviceInterfaces(void *set, SP_DEVINFO_DATA *dd, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
	struct devset *ds = set;
	if (index >= (uint32_t)ds->count || memcmp(guid, &hid_guid, sizeof(GUID)))
		return 0;
	data->guid = hid_guid;
	data->flags = 1;   /* SPINT_ACTIVE */
	data->reserved = ds->dev[index] + 1;
	return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(void *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, uint32_t size, uint32_t *required, SP_DEVINFO_DATA *dd)
{
	char path[128];
	dev_path((int)data->reserved - 1, path);
	uint32_t need = 4 + 2 * (strlen(path) + 1);
	if (required)
		*required = need;
	if (!detail || size < need)
		return 0;
	to_wide(path, (uint16_t *)(detail + 4));
	return 1;
}

BOOL SetupDiEnumDeviceInfo(void *set, uint32_t index, SP_DEVINFO_DATA *dd)
{
	struct devset *ds = set;
	if (index >= (uint32_t)ds->count)
		return 0;
	dd->guid = hid_guid;
	dd->devInst = ds->dev[index] + 1;
	return 1;
}

BOOL SetupDiGetDeviceInstanceIdW(void *set, SP_DEVINFO_DATA *dd, uint16_t *id, uint32_t size, uint32_t *required)
{
	char text[64];
	dev_id((int)dd->devInst - 1, text);
	if (required)
		*required = strlen(text) + 1;
	if (!id || size < strlen(text) + 1)
		return 0;
	to_wide(text, id);
	return 1;
}

uint32_t CM_Reenumerate_DevNode(uint32_t devInst, uint32_t flags)
{
	return present((int)devInst - 1) ? 0 : CR_NO_SUCH_DEVNODE;
}

/* ---- control of the stand-in, for tests and tries ---- */

/* Plugs exactly `count` new units (ids 0..count-1), their memory blank but for the factory serial
   number 100001 + id in the XDATA system store; the others are taken away */
void gps12stub_units(int count)
{
	for (int dev = 0; dev < MAX_UNITS; dev++) {
		struct unit *u = &units[dev];
		memset(u, 0, sizeof(*u));
		u->present = dev < count;
		u->gen = ++gen_counter;
		for (int i = 0; i < 10; i++)
			u->table[i] = table_base[i] + 0x40 * dev;
		uint32_t serial = 100001 + dev;
		for (int i = 0; i < 4; i++)
			u->mem[0][u->table[3] + i] = (uint8_t)(serial >> (24 - 8 * i));
	}
}

/* At load, GPS12STUB_UNITS units are plugged (none when it is not set) */
__attribute__((constructor)) static void plug_from_environment(void)
{
	const char *count = getenv("GPS12STUB_UNITS");
	gps12stub_units(count ? atoi(count) : 0);
}

void gps12stub_unplug(int unit) { units[unit].present = 0; }

int gps12stub_xmem(int unit, int index) { return units[unit].table[index]; }

void gps12stub_write(int unit, int page, int addr, const uint8_t *data, int len)
{
	for (int i = 0; i < len; i++)
		store(&units[unit], page, addr + i, data[i]);
}

void gps12stub_read(int unit, int page, int addr, uint8_t *data, int len)
{
	for (int i = 0; i < len; i++)
		data[i] = units[unit].mem[page][(addr + i) & 0xFFFF];
}

/* The base-info answer, from its first byte after the status (the time-zone byte is the unit's own) */
void gps12stub_baseinfo(int unit, const uint8_t *block, int len)
{
	memcpy(units[unit].baseinfo, block, len < DATA_LEN ? len : DATA_LEN);
}
