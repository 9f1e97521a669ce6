/* Stand-in of the native point cloud and 3DML to 3D tiles converter 3DML_2_B3DM (not rebuilt here):
   only the entry point reached here. A point cloud is opened only after the projection plug-in
   (libprjplg.so, loaded by name) is found, which it is not here, so the reading and converting entry
   points stay missing; BlobReleaseBuffer frees a buffer the converter handed out. */
#include <stdlib.h>

long long BlobReleaseBuffer(void *bufferOut, int bufferSize)
{
    free(bufferOut);
    return 0;
}
