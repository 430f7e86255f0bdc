/* Stand-in for the A5H tablet driver's Sign.dll, which only comes with the device. It acts as one
 * connected tablet, and its Stub* exports let a test act as the person at the tablet.
 * Build: gcc -shared -fPIC -o libSign.so Sign.c */
#include <string.h>

#define RET_SUCCESS 0
#define RET_FAILD_NO_LINK 1
#define RET_FAILD_FUNCS_NO_FIND 3

typedef struct { int left, top, right, bottom; } RECT;

/* Laid out as A5HTypes.DeviceInfo: the buffer sizes set the offsets. */
typedef struct {
    char VendorName[56];
    char ProductName[32];
    char DllVersion[12];
    RECT MonitorBounds;
    int pressureLevel;
    int DeviceType;
    unsigned short vendorID;
    unsigned short productID;
    char serial[20];
} DeviceInfo;

typedef struct { int X, Y, Pressure, ButtonId; } TouchInfo;

typedef int (*TouchInfoFunction)(TouchInfo info);
typedef void (*KeyPressFunction)(int keyId);
typedef void (*DeviceStatusFunction)(int status);

static int status = RET_SUCCESS;
static TouchInfoFunction touchCallback;
static KeyPressFunction keyCallback;
static DeviceStatusFunction statusCallback;

int GetDeviceStatus(void) { return status; }

int GetDeviceInfo(DeviceInfo *info)
{
    if (status != RET_SUCCESS) return status;
    memset(info, 0, sizeof(*info));
    strcpy(info->VendorName, "Stand-in Vendor");
    strcpy(info->ProductName, "A5H");
    strcpy(info->DllVersion, "1.0.0");
    info->MonitorBounds.right = 21000;
    info->MonitorBounds.bottom = 14800;
    info->pressureLevel = 4095;
    info->vendorID = 0x256C;
    info->productID = 0x5101;
    strcpy(info->serial, "STUB0001");
    return RET_SUCCESS;
}

/* Returns 1 once in driver mode and 0 once in ink mode. */
int SetRunInDriverMode(int bMode)
{
    return bMode != 0;
}

int SetCholesterolRemoval(int bMode) { return RET_SUCCESS; }

int RegisterTouchInfoCallBack(TouchInfoFunction cb) { touchCallback = cb; return RET_SUCCESS; }
int RegisterKeyPressCallback(KeyPressFunction cb) { keyCallback = cb; return RET_SUCCESS; }
int RegisterDeviceStatusCallBack(DeviceStatusFunction cb) { statusCallback = cb; return RET_SUCCESS; }

int UnregisterTouchInfoCallBack(TouchInfoFunction cb)
{
    if (cb != touchCallback) return RET_FAILD_FUNCS_NO_FIND;
    touchCallback = 0;
    return RET_SUCCESS;
}

int UnregisterKeyPressCallback(KeyPressFunction cb)
{
    if (cb != keyCallback) return RET_FAILD_FUNCS_NO_FIND;
    keyCallback = 0;
    return RET_SUCCESS;
}

int UnregisterDeviceStatusCallBack(DeviceStatusFunction cb)
{
    if (cb != statusCallback) return RET_FAILD_FUNCS_NO_FIND;
    statusCallback = 0;
    return RET_SUCCESS;
}

/* A tablet key sends its id, or 0xE0 when it is let go. */
void StubPressKey(int keyId)
{
    if (keyCallback) keyCallback(keyId);
}

/* A pen touch, with the raw pressure from 0 to the pressure level. */
void StubTouch(int x, int y, int pressure, int buttonId)
{
    TouchInfo info = { x, y, pressure, buttonId };
    if (touchCallback) touchCallback(info);
}

/* Unplug (connected 0) or plug in (connected 1) the tablet. */
void StubSetConnected(int connected)
{
    status = connected ? RET_SUCCESS : RET_FAILD_NO_LINK;
    if (statusCallback) statusCallback(status);
}
