/* STAND-IN for the maker's native RgldbfDLL.dll, which can't be had here. Built by the build with gcc into
 * libRgldbfDLL.so beside the assemblies, where Mono finds it for DllImport("RgldbfDLL.dll").
 * A record is 68 bytes in DbDefs.cs's RuleOffset layout: MD5 mode Read, one MD5 zone and one diff area over the
 * whole file, the original size, checksum formula 1. */
#include <string.h>

#define RULE_SIZE 68

static void put24(unsigned char *p, unsigned int v)
{
    p[0] = (unsigned char)(v >> 16);
    p[1] = (unsigned char)(v >> 8);
    p[2] = (unsigned char)v;
}

unsigned long long GetDbRecord(int protocol, unsigned int fileSize, unsigned char *result)
{
    (void)protocol;
    if (fileSize == 0)
        return 0;
    memset(result, 0xFF, RULE_SIZE);
    result[0] = 0;                  /* Md5Mode: Read */
    result[1] = 1;                  /* Md5Zone */
    put24(result + 3, fileSize);    /* OriSize */
    result[6] = 0;                  /* Md5Predef */
    put24(result + 8, 0);           /* StartEndMd5: zone start, end */
    put24(result + 11, fileSize);
    result[35] = 1;                 /* DiffAreaNumber */
    put24(result + 40, 0);          /* AreaStartOffset: area start, end */
    put24(result + 43, fileSize);
    result[64] = 1;                 /* ChecksumCode, 32-bit little-endian */
    result[65] = result[66] = result[67] = 0;
    return RULE_SIZE;
}

unsigned long long GetDbRecord_File(int protocol, unsigned char *buffer, unsigned int fileSize, unsigned char *result)
{
    (void)buffer;
    return GetDbRecord(protocol, fileSize, result);
}

void Cript_File(unsigned char *buffer, unsigned int fileSize)
{
    static const unsigned char key[] = "PWG3-RGLDBF";
    unsigned int i;
    for (i = 0; i < fileSize; i++)
        buffer[i] ^= key[i % (sizeof(key) - 1)];
}
