#include "fwstub.h"
void fwstub_win32_presence_changed(const char *path, int arrived) {}
