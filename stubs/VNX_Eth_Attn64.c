/*
 * Stand-in for the attenuator control library VNX_Eth_Attn64.dll and the attenuators it reaches.
 * The real library talks to the devices over Ethernet; this one simulates them in the calling
 * process and sends nothing over any network. Only addresses in 127.0.0.0/8 hold a device. Each
 * device keeps its state between runs in LDA-<address>.txt in the working directory, and
 * fnLDA_SaveSettings writes LDA-<address>-saved.txt, which a device opens with when the first file
 * is absent. A ramp is recorded as flags; the attenuation does not move over time.
 * Built with: gcc -shared -fPIC -o VNX_Eth_Attn64.dll VNX_Eth_Attn64.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define STATUS_OK 0
#define STATUS_ERROR 1
#define MAXDEVICES 64
#define MAXCHANNELS 8
#define MAX_MODELNAME 32
#define LIB_VERSION 0x0100
#define LIB_VERSION_TEXT "1.0 (stand-in)"

/* Numbers of the device as a whole, then the numbers each channel keeps. */
enum { SERIAL, CHANNELS, MINATT, MAXATT, MINFREQ, MAXFREQ, NLIMITS };
enum { FREQ, ATTEN, RAMPSTART, RAMPEND, STEP, STEPTWO, DWELL, DWELLTWO, IDLE, HOLD,
       RAMPUP, RAMPCONTINUOUS, RAMPBIDIRECTIONAL, RAMPRUNNING, NPARAMS };
static const char *limit_names[NLIMITS] = { "serial", "channels", "minattenuation",
    "maxattenuation", "minfrequency", "maxfrequency" };
static const char *param_names[NPARAMS] = { "frequency", "attenuation", "rampstart", "rampend",
    "step", "steptwo", "dwell", "dwelltwo", "idle", "hold", "rampup", "rampcontinuous",
    "rampbidirectional", "ramprunning" };
static const int fresh_limits[NLIMITS] = { 0, 4, 0, 1260, 1000, 60000 };
static const int fresh_params[NPARAMS] = { 1000, 0, 0, 1260, 10, 10, 1000, 1000, 1, 1, 1, 0, 0, 0 };

typedef struct {
    char ip[64];
    int channel;
    int limits[NLIMITS];
    int params[MAXCHANNELS][NPARAMS];
} device;

static device devices[MAXDEVICES];

/* Returns the last three parts of a dotted loopback address as one number, or -1 for any other
   address. */
static int loopback_host(const char *ip)
{
    int a, b, c, d, n = 0;
    if (strlen(ip) >= sizeof devices[0].ip || strspn(ip, "0123456789.") != strlen(ip))
        return -1;
    if (sscanf(ip, "%d.%d.%d.%d%n", &a, &b, &c, &d, &n) != 4 || ip[n] != '\0')
        return -1;
    if (a != 127 || b > 255 || c > 255 || d > 255)
        return -1;
    return (b << 16) | (c << 8) | d;
}

static device *opened(const char *ip)
{
    for (int i = 0; ip && i < MAXDEVICES; i++)
        if (devices[i].ip[0] && strcmp(devices[i].ip, ip) == 0)
            return &devices[i];
    return NULL;
}

static void state_file(const device *dev, const char *suffix, char *path, size_t size)
{
    snprintf(path, size, "LDA-%s%s.txt", dev->ip, suffix);
}

static void write_state(const device *dev, const char *suffix)
{
    char path[96];
    state_file(dev, suffix, path, sizeof path);
    FILE *f = fopen(path, "w");
    if (!f)
        return;
    for (int l = 0; l < NLIMITS; l++)
        fprintf(f, "%s %d\n", limit_names[l], dev->limits[l]);
    for (int ch = 0; ch < dev->limits[CHANNELS]; ch++)
        for (int p = 0; p < NPARAMS; p++)
            fprintf(f, "%s.%d %d\n", param_names[p], ch + 1, dev->params[ch][p]);
    fclose(f);
}

static int read_state(device *dev, const char *suffix)
{
    char path[96], name[64];
    int value;
    state_file(dev, suffix, path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    while (fscanf(f, "%63s %d", name, &value) == 2) {
        char *dot = strchr(name, '.');
        int ch = dot ? atoi(dot + 1) : 0;
        if (dot) {
            *dot = '\0';
            if (ch < 1 || ch > MAXCHANNELS)
                continue;
        }
        for (int l = 0; !dot && l < NLIMITS; l++)
            if (strcmp(name, limit_names[l]) == 0)
                dev->limits[l] = value;
        for (int p = 0; dot && p < NPARAMS; p++)
            if (strcmp(name, param_names[p]) == 0)
                dev->params[ch - 1][p] = value;
    }
    fclose(f);
    if (dev->limits[CHANNELS] < 1 || dev->limits[CHANNELS] > MAXCHANNELS)
        dev->limits[CHANNELS] = 1;
    return 1;
}

/* Sets one number of a channel (0 for the selected one) when the device is open and the value
   is in its range, then writes the device's state. */
static int set_param(const char *ip, int channel, int param, int value)
{
    device *dev = opened(ip);
    if (!dev)
        return STATUS_ERROR;
    if (channel == 0)
        channel = dev->channel;
    int low = 0, high = 0x7fffffff;
    if (param == ATTEN || param == RAMPSTART || param == RAMPEND)
        low = dev->limits[MINATT], high = dev->limits[MAXATT];
    else if (param == STEP || param == STEPTWO)
        high = dev->limits[MAXATT];
    else if (param == FREQ)
        low = dev->limits[MINFREQ], high = dev->limits[MAXFREQ];
    else if (param >= RAMPUP)
        value = value != 0;
    if (channel < 1 || channel > dev->limits[CHANNELS] || value < low || value > high)
        return STATUS_ERROR;
    dev->params[channel - 1][param] = value;
    write_state(dev, "");
    return STATUS_OK;
}

static int get_param(const char *ip, int param, int *respdata)
{
    device *dev = opened(ip);
    if (!dev)
        return STATUS_ERROR;
    *respdata = dev->params[dev->channel - 1][param];
    return STATUS_OK;
}

static int get_limit(const char *ip, int limit, int *respdata)
{
    device *dev = opened(ip);
    if (!dev)
        return STATUS_ERROR;
    *respdata = dev->limits[limit];
    return STATUS_OK;
}

void fnLDA_Init(void) { memset(devices, 0, sizeof devices); }
void fnLDA_SetTestMode(int testmode) { (void)testmode; }
const char *fnLDA_LibVersion(void) { return LIB_VERSION_TEXT; }
int fnLDA_GetLibVersion(void) { return LIB_VERSION; }

int fnLDA_InitDevice(const char *deviceip)
{
    int host = deviceip ? loopback_host(deviceip) : -1;
    device *dev = opened(deviceip);
    if (host < 0)
        return STATUS_ERROR;
    if (dev)
        return STATUS_OK;
    for (dev = devices; dev < devices + MAXDEVICES && dev->ip[0]; dev++)
        ;
    if (dev == devices + MAXDEVICES)
        return STATUS_ERROR;
    strcpy(dev->ip, deviceip);
    dev->channel = 1;
    memcpy(dev->limits, fresh_limits, sizeof fresh_limits);
    dev->limits[SERIAL] = 10000 + host;
    for (int ch = 0; ch < MAXCHANNELS; ch++)
        memcpy(dev->params[ch], fresh_params, sizeof fresh_params);
    if (!read_state(dev, ""))
        read_state(dev, "-saved");
    return STATUS_OK;
}

int fnLDA_CloseDevice(const char *deviceip)
{
    device *dev = opened(deviceip);
    if (!dev)
        return STATUS_ERROR;
    dev->ip[0] = '\0';
    return STATUS_OK;
}

int fnLDA_SaveSettings(const char *deviceip)
{
    device *dev = opened(deviceip);
    if (!dev)
        return STATUS_ERROR;
    write_state(dev, "-saved");
    return STATUS_OK;
}

int fnLDA_GetModelName(const char *deviceip, char *respdata)
{
    device *dev = opened(deviceip);
    if (!dev)
        return STATUS_ERROR;
    snprintf(respdata, MAX_MODELNAME, "LDA-SIM%d", dev->limits[CHANNELS]);
    return STATUS_OK;
}

int fnLDA_SetChannel(const char *deviceip, int channel)
{
    device *dev = opened(deviceip);
    if (!dev || channel < 1 || channel > dev->limits[CHANNELS])
        return STATUS_ERROR;
    dev->channel = channel;
    return STATUS_OK;
}

int fnLDA_GetSerialNumber(const char *ip, int *r) { return get_limit(ip, SERIAL, r); }
int fnLDA_GetMaxChannels(const char *ip, int *r) { return get_limit(ip, CHANNELS, r); }
int fnLDA_GetMinAttenuation(const char *ip, int *r) { return get_limit(ip, MINATT, r); }
int fnLDA_GetMaxAttenuation(const char *ip, int *r) { return get_limit(ip, MAXATT, r); }
int fnLDA_GetMinWorkingFrequency(const char *ip, int *r) { return get_limit(ip, MINFREQ, r); }
int fnLDA_GetMaxWorkingFrequency(const char *ip, int *r) { return get_limit(ip, MAXFREQ, r); }

int fnLDA_GetWorkingFrequency(const char *ip, int *r) { return get_param(ip, FREQ, r); }
int fnLDA_GetAttenuation(const char *ip, int *r) { return get_param(ip, ATTEN, r); }
int fnLDA_GetRampStart(const char *ip, int *r) { return get_param(ip, RAMPSTART, r); }
int fnLDA_GetRampEnd(const char *ip, int *r) { return get_param(ip, RAMPEND, r); }
int fnLDA_GetAttenuationStep(const char *ip, int *r) { return get_param(ip, STEP, r); }
int fnLDA_GetAttenuationStepTwo(const char *ip, int *r) { return get_param(ip, STEPTWO, r); }
int fnLDA_GetDwellTime(const char *ip, int *r) { return get_param(ip, DWELL, r); }
int fnLDA_GetDwellTimeTwo(const char *ip, int *r) { return get_param(ip, DWELLTWO, r); }
int fnLDA_GetIdleTime(const char *ip, int *r) { return get_param(ip, IDLE, r); }
int fnLDA_GetHoldTime(const char *ip, int *r) { return get_param(ip, HOLD, r); }

int fnLDA_SetWorkingFrequency(const char *ip, int v) { return set_param(ip, 0, FREQ, v); }
int fnLDA_SetAttenuation(const char *ip, int v) { return set_param(ip, 0, ATTEN, v); }
int fnLDA_SetAttenuationQ(const char *ip, int v, int channel) { return set_param(ip, channel, ATTEN, v); }
int fnLDA_SetRampStart(const char *ip, int v) { return set_param(ip, 0, RAMPSTART, v); }
int fnLDA_SetRampEnd(const char *ip, int v) { return set_param(ip, 0, RAMPEND, v); }
int fnLDA_SetAttenuationStep(const char *ip, int v) { return set_param(ip, 0, STEP, v); }
int fnLDA_SetAttenuationStepTwo(const char *ip, int v) { return set_param(ip, 0, STEPTWO, v); }
int fnLDA_SetDwellTime(const char *ip, int v) { return set_param(ip, 0, DWELL, v); }
int fnLDA_SetDwellTimeTwo(const char *ip, int v) { return set_param(ip, 0, DWELLTWO, v); }
int fnLDA_SetIdleTime(const char *ip, int v) { return set_param(ip, 0, IDLE, v); }
int fnLDA_SetHoldTime(const char *ip, int v) { return set_param(ip, 0, HOLD, v); }
int fnLDA_SetRampDirection(const char *ip, int up) { return set_param(ip, 0, RAMPUP, up); }
int fnLDA_SetRampMode(const char *ip, int mode) { return set_param(ip, 0, RAMPCONTINUOUS, mode); }
int fnLDA_SetRampBidirectional(const char *ip, int on) { return set_param(ip, 0, RAMPBIDIRECTIONAL, on); }
int fnLDA_StartRamp(const char *ip, int go) { return set_param(ip, 0, RAMPRUNNING, go); }
