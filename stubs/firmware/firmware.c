/*
 * Stand-in for Windows' kernel32 GetSystemFirmwareTable, which Mono on Linux does not have.
 * Mono maps kernel32.dll onto its own process, so this symbol, loaded with
 * LD_PRELOAD=libfirmware.so mono ..., answers the [DllImport("kernel32.dll")] in
 * src/AlvoNex/HardwareBan/HardwareIdentity.cs.
 *
 * Only the 'RSMB' provider is answered, from Linux's SMBIOS tables in /sys/firmware/dmi/tables
 * (or the folder named by ALVONEX_DMI_DIR holding the same two files: DMI and
 * smbios_entry_point), laid out as Windows' RawSMBIOSData:
 *   BYTE Used20CallingMethod, BYTE major, BYTE minor, BYTE DmiRevision, DWORD Length, table.
 *
 * Build: gcc -shared -fPIC -O2 -o libfirmware.so firmware.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define RSMB 0x52534D42u

/* Reads a whole file; returns its length, or -1 when it is missing or empty. */
static long read_file(const char *dir, const char *name, unsigned char **data)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "rb");
    if (!f)
        return -1;
    long size = 0, cap = 4096;
    unsigned char *buf = malloc(cap);
    size_t n;
    /* sysfs files report no useful size, so they are read until EOF. */
    while (buf && (n = fread(buf + size, 1, cap - size, f)) > 0) {
        size += n;
        if (size == cap)
            buf = realloc(buf, cap *= 2);
    }
    fclose(f);
    if (!buf || size == 0) {
        free(buf);
        return -1;
    }
    *data = buf;
    return size;
}

uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t table, void *buffer, uint32_t size)
{
    (void)table; /* RSMB has a single table, whatever id is asked for. */
    if (provider != RSMB)
        return 0;
    const char *dir = getenv("ALVONEX_DMI_DIR");
    if (!dir || !*dir)
        dir = "/sys/firmware/dmi/tables";

    unsigned char *entry = NULL, *dmi = NULL;
    long entry_len = read_file(dir, "smbios_entry_point", &entry);
    long dmi_len = entry_len < 0 ? -1 : read_file(dir, "DMI", &dmi);
    uint32_t result = 0;
    unsigned char major = 0, minor = 0, revision = 0;
    /* "_SM3_" (SMBIOS 3.x) keeps the version at 7..9; "_SM_" (2.x) at 6..7. */
    if (entry_len >= 10 && memcmp(entry, "_SM3_", 5) == 0) {
        major = entry[7]; minor = entry[8]; revision = entry[9];
    } else if (entry_len >= 8 && memcmp(entry, "_SM_", 4) == 0) {
        major = entry[6]; minor = entry[7];
    } else {
        dmi_len = -1;
    }

    if (dmi_len > 0 && dmi_len <= 0xFFFFFFF0L) {
        uint32_t needed = 8 + (uint32_t)dmi_len;
        result = needed;
        /* Like Windows: a null or short buffer gets only the size it needs. */
        if (buffer && size >= needed) {
            unsigned char *out = buffer;
            uint32_t length = (uint32_t)dmi_len;
            out[0] = 0;
            out[1] = major;
            out[2] = minor;
            out[3] = revision;
            memcpy(out + 4, &length, 4);
            memcpy(out + 8, dmi, length);
        }
    }
    free(entry);
    free(dmi);
    return result;
}
