#include "fwstub.h"
void fwstub_plus_child_changed(const char *dongle_path, uint8_t addr_type, const uint8_t mac[6], int connected) {}
