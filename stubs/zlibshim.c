/*
 * REPLACEMENT for the two exports of the operating system's milcore.dll that the compression
 * transform calls, which this platform lacks: ums_encode and ums_decode are zlib's compress and
 * uncompress. Built into milcore.dll by src/CoreBase.csproj with gcc, linked with zlib.
 */
#include <zlib.h>

int ums_encode(unsigned char *dest, unsigned long long *destLen, const unsigned char *source, unsigned long long sourceLen)
{
    uLongf length = (uLongf)*destLen;
    int ret = compress(dest, &length, source, (uLong)sourceLen);
    *destLen = length;
    return ret;
}

int ums_decode(unsigned char *dest, unsigned long long *destLen, const unsigned char *source, unsigned long long sourceLen)
{
    uLongf length = (uLongf)*destLen;
    int ret = uncompress(dest, &length, source, (uLong)sourceLen);
    *destLen = length;
    return ret;
}
