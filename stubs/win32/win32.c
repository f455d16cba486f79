/* Stands in for the Windows parts hid.dll, setupapi.dll, kernel32.dll and user32.dll, as far as the
   HID code calls them, with one meter attached: the one the SIM_HID_* variables name. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

/* Types as the declarations pass them: handles are 32-bit ints, BOOL and bool are 32-bit. */
typedef int32_t BOOL;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct { uintptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; int32_t hEvent; } OVERLAPPED;
typedef struct
{
	uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
	uint16_t Reserved[17];
	uint16_t NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
	uint16_t NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
	uint16_t NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
} HIDP_CAPS;
typedef struct
{
	uint16_t UsagePage;
	uint8_t ReportID, IsAlias;
	uint16_t BitField, LinkCollection, LinkUsage, LinkUsagePage;
	uint8_t IsRange, IsStringRange, IsDesignatorRange, IsAbsolute, HasNull, Reserved;
	uint16_t BitSize, ReportCount, Reserved2[5];
	uint32_t UnitsExp, Units;
	int32_t LogicalMin, LogicalMax, PhysicalMin, PhysicalMax;
	/* The NotRange member of the union. */
	uint16_t Usage, Reserved1, StringIndex, Reserved3, DesignatorIndex, Reserved4, DataIndex, Reserved5;
} HIDP_VALUE_CAPS;

#define INVALID_HANDLE_VALUE (-1)
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define OPEN_EXISTING 3
#define DIGCF_DEVICEINTERFACE 0x10
#define SPINT_ACTIVE 1
#define INFINITE (-1)
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED (-1)
#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_PREPARSED_DATA ((int32_t)0xC0110001)
#define HIDP_STATUS_BUFFER_TOO_SMALL ((int32_t)0xC0110007)

#define REPORT 65		/* report ID 0 and 64 bytes of text, both ways */
#define MAX_BUFFERS 512
#define MAX_HANDLES 1024

static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const char *variables[4] = { "SIM_HID_VID", "SIM_HID_PID", "SIM_HID_SERIAL", "SIM_HID_MODEL" };
static const int preparsed_data = 1;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

/* Handle h is object h / 4 - 1, so handles are small, non-zero and never -1. */
enum kind { FREE, DEVINFO, DEVICE, EVENT, NOTIFY };
static struct object
{
	enum kind kind;
	uint32_t access;
	int count, signaled, manual;
	unsigned generation;
} objects[MAX_HANDLES];

/* The meter. Its serial and model start from the variables and live until they name another. */
static struct
{
	char variables[4][64];
	unsigned generation;
	int present;
	uint16_t vid, pid;
	char serial[80], model[80];
	const char *unlocked;	/* the set command the last ZPASS opened, if any */
	uint8_t queue[MAX_BUFFERS][REPORT], current[REPORT];
	int first, count, buffers;
} meter = { .buffers = 32 };

/* Reads the variables; when they name another meter, the old one is unplugged (its handles fail)
   and the new one starts. A meter is present when both SIM_HID_VID and SIM_HID_PID are set. */
static int attached(void)
{
	int i, same = 1;

	for (i = 0; i < 4; i++)
	{
		const char *value = getenv(variables[i]);

		if (strncmp(value ? value : "", meter.variables[i], sizeof meter.variables[i] - 1) != 0)
			same = 0;
		snprintf(meter.variables[i], sizeof meter.variables[i], "%s", value ? value : "");
	}
	if (!same)
	{
		meter.generation++;
		meter.present = meter.variables[0][0] && meter.variables[1][0];
		meter.vid = strtoul(meter.variables[0], NULL, 16);
		meter.pid = strtoul(meter.variables[1], NULL, 16);
		strcpy(meter.serial, meter.variables[2]);
		strcpy(meter.model, meter.variables[3]);
		meter.unlocked = NULL;
		meter.first = meter.count = 0;
		memset(meter.current, 0, REPORT);
	}
	return meter.present;
}

static void device_path(char *path, size_t size)
{
	snprintf(path, size, "\\\\?\\hid#vid_%04x&pid_%04x#1&2d595ca7&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
		meter.vid, meter.pid);
}

static int32_t new_object(enum kind kind)
{
	int i;

	for (i = 0; i < MAX_HANDLES; i++)
		if (objects[i].kind == FREE)
		{
			memset(&objects[i], 0, sizeof objects[i]);
			objects[i].kind = kind;
			return (i + 1) * 4;
		}
	return 0;
}

static struct object *object(intptr_t handle, enum kind kind)
{
	intptr_t i = handle / 4 - 1;

	if (handle % 4 != 0 || i < 0 || i >= MAX_HANDLES || objects[i].kind != kind)
		return NULL;
	return &objects[i];
}

/* A handle to the meter still plugged in, opened with the given access. */
static struct object *device(int32_t handle, uint32_t access)
{
	struct object *o;

	attached();
	o = object(handle, DEVICE);
	if (o == NULL || !meter.present || o->generation != meter.generation || (o->access & access) != access)
		return NULL;
	return o;
}

static void set_event(int32_t handle, int signaled)
{
	struct object *o = object(handle, EVENT);

	if (o != NULL)
		o->signaled = signaled;
	pthread_cond_broadcast(&changed);
}

static void drop_report(void)
{
	meter.first = (meter.first + 1) % MAX_BUFFERS;
	meter.count--;
}

/* Answers one command "<NAME(value)>" with the input report "<NAME(answer)CC>": CC is the low byte
   of the sum of the characters up to ")", in hex. "?" reads SERIAL or MODEL; ZPASS(7405143) opens
   MODEL(n), which sets the model "CEL-n", and ZPASS(8441167) opens SETSER(n); each answers OK.
   Anything else answers ERR. With SIM_HID_BADSUM=1, CC is one off: a reply spoilt on the way. */
static void meter_command(const uint8_t *report)
{
	char text[REPORT], name[REPORT] = "", value[REPORT] = "", reply[2 * REPORT + 8];
	const char *answer = "ERR", *open, *close;
	unsigned sum = 0;
	uint8_t *in;
	int i, n;

	memcpy(text, report + 1, REPORT - 1);
	text[REPORT - 1] = '\0';
	open = strchr(text, '(');
	close = open ? strchr(open, ')') : NULL;
	if (text[0] == '<' && close != NULL && close[1] == '>')
	{
		snprintf(name, sizeof name, "%.*s", (int)(open - text - 1), text + 1);
		snprintf(value, sizeof value, "%.*s", (int)(close - open - 1), open + 1);
	}

	if (strcmp(value, "?") == 0 && strcmp(name, "SERIAL") == 0)
		answer = meter.serial;
	else if (strcmp(value, "?") == 0 && strcmp(name, "MODEL") == 0)
		answer = meter.model;
	else if (strcmp(name, "ZPASS") == 0)
	{
		meter.unlocked = strcmp(value, "7405143") == 0 ? "MODEL" : strcmp(value, "8441167") == 0 ? "SETSER" : NULL;
		if (meter.unlocked != NULL)
			answer = "OK";
	}
	else if (meter.unlocked != NULL && strcmp(name, meter.unlocked) == 0)
	{
		if (strcmp(name, "MODEL") == 0)
			snprintf(meter.model, sizeof meter.model, "CEL-%s", value);
		else
			snprintf(meter.serial, sizeof meter.serial, "%s", value);
		meter.unlocked = NULL;
		answer = "OK";
	}

	n = snprintf(reply, sizeof reply, "<%s(%.64s)", name, answer);
	for (i = 0; i < n; i++)
		sum += (uint8_t)reply[i];
	if (getenv("SIM_HID_BADSUM") != NULL && strcmp(getenv("SIM_HID_BADSUM"), "1") == 0)
		sum++;
	snprintf(reply + n, sizeof reply - n, "%02X>", sum & 0xFF);

	/* Queue the input report; a full queue drops its oldest report, as the HID driver does. */
	if (meter.count == meter.buffers)
		drop_report();
	in = meter.queue[(meter.first + meter.count++) % MAX_BUFFERS];
	memset(in, 0, REPORT);
	memcpy(in + 1, reply, strnlen(reply, REPORT - 1));
	memcpy(meter.current, in, REPORT);
}

/* hid.dll */

void HidD_GetHidGuid(GUID *guid)
{
	*guid = hid_guid;
}

BOOL HidD_GetAttributes(int32_t handle, HIDD_ATTRIBUTES *attributes)
{
	BOOL ok = 0;

	pthread_mutex_lock(&lock);
	if (device(handle, 0) != NULL)
	{
		attributes->VendorID = meter.vid;
		attributes->ProductID = meter.pid;
		attributes->VersionNumber = 0x0100;
		ok = 1;
	}
	pthread_mutex_unlock(&lock);
	return ok;
}

BOOL HidD_GetPreparsedData(int32_t handle, const void **data)
{
	BOOL ok;

	pthread_mutex_lock(&lock);
	ok = device(handle, 0) != NULL;
	if (ok)
		*data = &preparsed_data;
	pthread_mutex_unlock(&lock);
	return ok;
}

BOOL HidD_FreePreparsedData(const void *data)
{
	return data == &preparsed_data;
}

/* A vendor-defined device with 65-byte input and output reports and no feature report. */
int32_t HidP_GetCaps(const void *data, HIDP_CAPS *caps)
{
	if (data != &preparsed_data)
		return HIDP_STATUS_INVALID_PREPARSED_DATA;
	memset(caps, 0, sizeof *caps);
	caps->Usage = 0x01;
	caps->UsagePage = 0xFF00;
	caps->InputReportByteLength = REPORT;
	caps->OutputReportByteLength = REPORT;
	caps->NumberLinkCollectionNodes = 1;
	caps->NumberInputValueCaps = caps->NumberInputDataIndices = 1;
	caps->NumberOutputValueCaps = caps->NumberOutputDataIndices = 1;
	return HIDP_STATUS_SUCCESS;
}

/* One value of 64 bytes in each input and output report (report types 0 and 1). */
int32_t HidP_GetValueCaps(int32_t type, HIDP_VALUE_CAPS *caps, uint16_t *length, const void *data)
{
	uint16_t count = type == 0 || type == 1;

	if (data != &preparsed_data)
		return HIDP_STATUS_INVALID_PREPARSED_DATA;
	if (*length < count)
		return HIDP_STATUS_BUFFER_TOO_SMALL;
	*length = count;
	if (count)
	{
		memset(caps, 0, sizeof *caps);
		caps->UsagePage = caps->LinkUsagePage = 0xFF00;
		caps->LinkUsage = 0x01;
		caps->IsAbsolute = 1;
		caps->BitSize = 8;
		caps->ReportCount = REPORT - 1;
		caps->LogicalMax = 255;
		caps->Usage = type + 2;
		caps->DataIndex = 0;
	}
	return HIDP_STATUS_SUCCESS;
}

BOOL HidD_FlushQueue(int32_t handle)
{
	BOOL ok;

	pthread_mutex_lock(&lock);
	ok = device(handle, 0) != NULL;
	if (ok)
		meter.count = 0;
	pthread_mutex_unlock(&lock);
	return ok;
}

BOOL HidD_GetNumInputBuffers(int32_t handle, int32_t *buffers)
{
	BOOL ok;

	pthread_mutex_lock(&lock);
	ok = device(handle, 0) != NULL;
	if (ok)
		*buffers = meter.buffers;
	pthread_mutex_unlock(&lock);
	return ok;
}

BOOL HidD_SetNumInputBuffers(int32_t handle, int32_t buffers)
{
	BOOL ok;

	pthread_mutex_lock(&lock);
	ok = device(handle, 0) != NULL && buffers >= 2 && buffers <= MAX_BUFFERS;
	if (ok)
	{
		meter.buffers = buffers;
		while (meter.count > buffers)
			drop_report();
	}
	pthread_mutex_unlock(&lock);
	return ok;
}

/* The report the meter shows now: its last reply. */
BOOL HidD_GetInputReport(int32_t handle, uint8_t *buffer, int32_t length)
{
	BOOL ok;

	pthread_mutex_lock(&lock);
	ok = device(handle, 0) != NULL && length >= REPORT && buffer[0] == 0;
	if (ok)
		memcpy(buffer, meter.current, REPORT);
	pthread_mutex_unlock(&lock);
	return ok;
}

BOOL HidD_SetOutputReport(int32_t handle, const uint8_t *buffer, int32_t length)
{
	BOOL ok;

	pthread_mutex_lock(&lock);
	ok = device(handle, 0) != NULL && length >= REPORT && buffer[0] == 0;
	if (ok)
		meter_command(buffer);
	pthread_mutex_unlock(&lock);
	return ok;
}

/* The meter has no feature report. */
BOOL HidD_GetFeature(int32_t handle, uint8_t *buffer, int32_t length)
{
	return 0;
}

BOOL HidD_SetFeature(int32_t handle, const uint8_t *buffer, int32_t length)
{
	return 0;
}

/* setupapi.dll */

intptr_t SetupDiGetClassDevs(const GUID *guid, const char *enumerator, int32_t parent, int32_t flags)
{
	int32_t handle;

	pthread_mutex_lock(&lock);
	handle = new_object(DEVINFO);
	if (handle != 0)
		object(handle, DEVINFO)->count = (flags & DIGCF_DEVICEINTERFACE) && memcmp(guid, &hid_guid, sizeof hid_guid) == 0 && attached();
	pthread_mutex_unlock(&lock);
	return handle != 0 ? handle : INVALID_HANDLE_VALUE;
}

BOOL SetupDiEnumDeviceInterfaces(intptr_t set, int32_t info, const GUID *guid, int32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
	struct object *o;
	BOOL ok;

	pthread_mutex_lock(&lock);
	o = object(set, DEVINFO);
	ok = o != NULL && index >= 0 && index < o->count && memcmp(guid, &hid_guid, sizeof hid_guid) == 0;
	if (ok)
	{
		data->InterfaceClassGuid = *guid;
		data->Flags = SPINT_ACTIVE;
		data->Reserved = index + 1;
	}
	pthread_mutex_unlock(&lock);
	return ok;
}

/* The two-call protocol: with no buffer, or one too small, only the required size is given.
   The detail data is cbSize (4 bytes, left as the caller set it) and then the path. */
BOOL SetupDiGetDeviceInterfaceDetail(intptr_t set, const SP_DEVICE_INTERFACE_DATA *data, char *detail, int32_t size,
	int32_t *required, intptr_t info)
{
	char path[128];
	int32_t needed;
	BOOL ok = 0;

	pthread_mutex_lock(&lock);
	if (object(set, DEVINFO) != NULL && data != NULL)
	{
		device_path(path, sizeof path);
		needed = 4 + strlen(path) + 1;
		if (required != NULL)
			*required = needed;
		if (detail != NULL && size >= needed)
		{
			memcpy(detail + 4, path, needed - 4);
			ok = 1;
		}
	}
	pthread_mutex_unlock(&lock);
	return ok;
}

/* Frees a handle of one kind; false when the handle is not of that kind. */
static BOOL free_object(intptr_t handle, enum kind kind)
{
	struct object *o;

	pthread_mutex_lock(&lock);
	o = object(handle, kind);
	if (o != NULL)
		o->kind = FREE;
	pthread_mutex_unlock(&lock);
	return o != NULL;
}

BOOL SetupDiDestroyDeviceInfoList(intptr_t set)
{
	return free_object(set, DEVINFO);
}

/* kernel32.dll */

int32_t CreateFile(const char *name, uint32_t access, int32_t share, void *security, int32_t disposition, int32_t flags,
	int32_t template)
{
	char path[128];
	int32_t handle = 0;

	pthread_mutex_lock(&lock);
	if (attached() && disposition == OPEN_EXISTING)
	{
		device_path(path, sizeof path);
		if (name != NULL && strcasecmp(name, path) == 0)
			handle = new_object(DEVICE);
	}
	if (handle != 0)
	{
		struct object *o = object(handle, DEVICE);

		o->access = access;
		o->generation = meter.generation;
	}
	pthread_mutex_unlock(&lock);
	return handle != 0 ? handle : INVALID_HANDLE_VALUE;
}

int32_t CreateEvent(void *security, BOOL manual, BOOL initial, const char *name)
{
	int32_t handle;

	pthread_mutex_lock(&lock);
	handle = new_object(EVENT);
	if (handle != 0)
	{
		object(handle, EVENT)->manual = manual;
		object(handle, EVENT)->signaled = initial;
	}
	pthread_mutex_unlock(&lock);
	return handle;
}

BOOL WriteFile(int32_t handle, const uint8_t *buffer, int32_t length, int32_t *written, int32_t overlapped)
{
	BOOL ok;

	pthread_mutex_lock(&lock);
	ok = device(handle, GENERIC_WRITE) != NULL && length >= REPORT && buffer[0] == 0;
	if (ok)
	{
		meter_command(buffer);
		*written = REPORT;
	}
	pthread_mutex_unlock(&lock);
	return ok;
}

/* Takes the oldest queued input report. With none queued the read does not complete: it returns
   FALSE (pending, on an overlapped handle) and its event stays unsignalled until CancelIo; the
   meter only speaks when spoken to. A read that can't start (a closed handle, a meter unplugged)
   fails at once and leaves the event as it was. */
BOOL ReadFile(int32_t handle, uint8_t *buffer, int32_t length, int32_t *read, OVERLAPPED *overlapped)
{
	BOOL ok;

	pthread_mutex_lock(&lock);
	ok = device(handle, GENERIC_READ) != NULL && length >= REPORT;
	if (ok && overlapped != NULL)
		set_event(overlapped->hEvent, 0);
	ok = ok && meter.count > 0;
	if (ok)
	{
		memcpy(buffer, meter.queue[meter.first], REPORT);
		drop_report();
		*read = REPORT;
		if (overlapped != NULL)
		{
			overlapped->Internal = 0;
			overlapped->InternalHigh = REPORT;
			set_event(overlapped->hEvent, 1);
		}
	}
	pthread_mutex_unlock(&lock);
	return ok;
}

BOOL CancelIo(int32_t handle)
{
	BOOL ok;

	pthread_mutex_lock(&lock);
	ok = object(handle, DEVICE) != NULL;
	pthread_mutex_unlock(&lock);
	return ok;
}

BOOL CloseHandle(int32_t handle)
{
	struct object *o = NULL;
	enum kind kind;

	pthread_mutex_lock(&lock);
	for (kind = DEVINFO; kind <= NOTIFY && o == NULL; kind++)
		o = object(handle, kind);
	if (o != NULL)
		o->kind = FREE;
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return o != NULL;
}

int32_t WaitForSingleObject(int32_t handle, int32_t milliseconds)
{
	struct timespec until;
	struct object *o;
	int32_t result = WAIT_OBJECT_0;

	clock_gettime(CLOCK_REALTIME, &until);
	until.tv_sec += milliseconds / 1000;
	until.tv_nsec += (milliseconds % 1000) * 1000000L;
	if (until.tv_nsec >= 1000000000L)
	{
		until.tv_sec++;
		until.tv_nsec -= 1000000000L;
	}

	pthread_mutex_lock(&lock);
	while ((o = object(handle, EVENT)) != NULL && !o->signaled && result == WAIT_OBJECT_0)
	{
		if (milliseconds == INFINITE)
			pthread_cond_wait(&changed, &lock);
		else if (pthread_cond_timedwait(&changed, &lock, &until) == ETIMEDOUT)
			result = WAIT_TIMEOUT;
	}
	if (o == NULL)
		result = WAIT_FAILED;
	else if (result == WAIT_OBJECT_0 && !o->manual)
		o->signaled = 0;
	pthread_mutex_unlock(&lock);
	return result;
}

/* user32.dll: no device change messages are ever sent, so registering only hands out a handle. */

intptr_t RegisterDeviceNotification(void *recipient, void *filter, int32_t flags)
{
	int32_t handle;

	pthread_mutex_lock(&lock);
	handle = new_object(NOTIFY);
	pthread_mutex_unlock(&lock);
	return handle;
}

BOOL UnregisterDeviceNotification(intptr_t handle)
{
	return free_object(handle, NOTIFY);
}
