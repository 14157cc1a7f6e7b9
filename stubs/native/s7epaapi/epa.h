/* Stand-in for the S7 EPA API: prototypes of epa.c's exports, for the other files of this library. */
#ifndef EPA_H
#define EPA_H
int LogDeviceGetValue(const char *dev, const char *param, char *buf, unsigned size);
int LogDeviceSetValue(const char *dev, const char *param, const char *value);
int LogDeviceGetNdiValue(const char *dev, const char *param, char *buf, unsigned size);
int LogDeviceSetNdiValue(const char *dev, const char *param, const char *value);
int LogDeviceGetEnum(const char *netType, int index, char *buf, unsigned *size);
int LogDeviceCopy(const char *from, const char *to);
int LogDeviceDel(const char *dev);
int PGSP_RegGetValue(const char *key, const char *subkey, const char *param, char *buf, unsigned size);
long PGSP_RegSetValue(const char *path, const char *param, const char *value);
#endif
