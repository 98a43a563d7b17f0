/*
 * Stand-in for SerialComm.dll, the library of the controller board that MVController drives over a
 * serial port. No board is here: this file keeps the board's state in memory instead. It holds the
 * status of light sources 1 to 9 and of the trans white lights 11 and 12 (id 10 switches UV302 and
 * UV365 together), the absolute positions
 * of the focus, aperture and filter motors within their strokes, the door and shelf sensors and a
 * firmware version. Every command but Open fails (returns -1) while the port is closed.
 * SSCOM_Test_SetSensor is not part of the board's library: only tests call it, to set the sensors.
 */
#include <stdint.h>
#ifdef _WIN32
#include <windows.h>
#define EXPORT __declspec(dllexport)
static uint64_t now_ms(void) { return GetTickCount64(); }
#else
#include <time.h>
#define EXPORT __attribute__((visibility("default")))
static uint64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u;
}
#endif

#define LIGHT_COUNT 12       /* single lights, ids 1..9, 11 and 12 */
#define LIGHT_UV_BOTH 10     /* UV302 (1) and UV365 (2) together */
#define MOTOR_COUNT 3        /* focus 1, aperture 2, filter 3 */
#define INFO_FIRMWARE 3
#define FIRMWARE_VERSION 105

static uint32_t g_port = 0;
static uint32_t g_light[LIGHT_COUNT + 1];
static uint64_t g_light_until[LIGHT_COUNT + 1]; /* 0: no time limit */
static int32_t g_pos[MOTOR_COUNT + 1];
static const int32_t g_min[MOTOR_COUNT + 1] = { 0, 0, 0, 0 };
static const int32_t g_max[MOTOR_COUNT + 1] = { 0, 10000, 2000, 3600 };
static uint32_t g_door = 1, g_shelf = 1;

static int motor_ok(uint32_t id) { return g_port != 0 && id >= 1 && id <= MOTOR_COUNT; }

static void set_light(uint32_t id, uint32_t on, uint64_t until)
{
    g_light[id] = on ? 1 : 0;
    g_light_until[id] = on ? until : 0;
}

EXPORT int SSCOM_Open(uint32_t comId)
{
    if (g_port != 0 || comId == 0)
        return -1;
    g_port = comId;
    return 0;
}

EXPORT int SSCOM_Close(void)
{
    if (g_port == 0)
        return -1;
    g_port = 0;
    return 0;
}

EXPORT int SSCOM_GetLight_Status(uint32_t id, uint32_t *ret)
{
    if (g_port == 0 || id < 1 || id > LIGHT_COUNT || id == LIGHT_UV_BOTH)
        return -1;
    if (g_light_until[id] != 0 && now_ms() >= g_light_until[id])
        set_light(id, 0, 0);
    *ret = g_light[id];
    return 0;
}

/* Turns a light on (until the given time, 0 for no limit) or off; id 10 acts on both UV lights. */
static int switch_light(uint32_t id, uint32_t on, uint64_t until)
{
    if (g_port == 0 || id < 1 || id > LIGHT_COUNT)
        return -1;
    if (id == LIGHT_UV_BOTH) {
        set_light(1, on, until);
        set_light(2, on, until);
    } else {
        set_light(id, on, until);
    }
    return 0;
}

EXPORT int SSCOM_SetLight_Status(uint32_t id, uint32_t value) { return switch_light(id, value, 0); }

/* Turns the light on for the given number of milliseconds. */
EXPORT int SSCOM_SetLight_Time(uint32_t id, uint32_t time)
{
    return switch_light(id, time != 0, now_ms() + time);
}

EXPORT int SSCOM_GetMotor_AbsolutePos(uint32_t id, int32_t *ret)
{
    if (!motor_ok(id))
        return -1;
    *ret = g_pos[id];
    return 0;
}

EXPORT int SSCOM_SetMotor_AbsolutePos(uint32_t id, int32_t pos)
{
    if (!motor_ok(id))
        return -1;
    g_pos[id] = pos < g_min[id] ? g_min[id] : (pos > g_max[id] ? g_max[id] : pos);
    return 0;
}

EXPORT int SSCOM_GetMotor_MinStroke(uint32_t id, int32_t *ret)
{
    if (!motor_ok(id))
        return -1;
    *ret = g_min[id];
    return 0;
}

EXPORT int SSCOM_GetMotor_MaxStroke(uint32_t id, int32_t *ret)
{
    if (!motor_ok(id))
        return -1;
    *ret = g_max[id];
    return 0;
}

EXPORT int SSCOM_ReadMotor_CurrentPos(uint32_t id, int32_t *focus, int32_t *aperture, int32_t *filter)
{
    if (!motor_ok(id))
        return -1;
    *focus = g_pos[1];
    *aperture = g_pos[2];
    *filter = g_pos[3];
    return 0;
}

EXPORT int SSCOM_GetSensor_Status(uint32_t id, uint32_t *door, uint32_t *shelf)
{
    if (!motor_ok(id))
        return -1;
    *door = g_door;
    *shelf = g_shelf;
    return 0;
}

EXPORT int SSCOM_ReadSensor_Status(uint32_t id, uint32_t *door, uint32_t *shelf)
{
    return SSCOM_GetSensor_Status(id, door, shelf);
}

EXPORT int SSCOM_GetDeviceInfo(uint32_t type, uint32_t *ret)
{
    if (g_port == 0 || type != INFO_FIRMWARE)
        return -1;
    *ret = FIRMWARE_VERSION;
    return 0;
}

/* Test only: sets the door and shelf sensors (1: closed / present). */
EXPORT void SSCOM_Test_SetSensor(uint32_t door, uint32_t shelf)
{
    g_door = door;
    g_shelf = shelf;
}
