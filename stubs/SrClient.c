/* Stand-in for Windows' SrClient.dll: SRRemoveRestorePoint removes the restore point's file that the
 * Microsoft.Management.Infrastructure stand-in keeps under $HOST_STANDIN/SystemRestore.
 * Built into bin/libSrClient.dll.so. */
#include <stdio.h>
#include <stdlib.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ENVVAR_NOT_FOUND 203

int SRRemoveRestorePoint(int index)
{
    const char *host = getenv("HOST_STANDIN");
    char path[4096];
    if (host == NULL)
        return ERROR_ENVVAR_NOT_FOUND;
    snprintf(path, sizeof path, "%s/SystemRestore/%d.json", host, index);
    return remove(path) == 0 ? ERROR_SUCCESS : ERROR_FILE_NOT_FOUND;
}
