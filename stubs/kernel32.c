/* Stand-in for Windows' kernel32 GetShortPathName, for Uninstall.exe under Mono (loaded with LD_PRELOAD).
 * It answers as Windows does on a volume that keeps no 8.3 names: the short path is the long path. */
#include <string.h>

int GetShortPathName(const char *longPath, char *shortPath, int shortPathLength)
{
    int length = (int)strlen(longPath);
    if (length + 1 > shortPathLength)
        return length + 1;
    memcpy(shortPath, longPath, length + 1);
    return length;
}
