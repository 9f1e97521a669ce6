/* Stand-in of the native projection plug-in prjplg (not rebuilt here), which the server loads by name
   (libprjplg.so, from the loader's search path) for the point cloud converter: only GetProjection,
   which hands out the plug-in's projection object. The converter's stand-in does no reprojection,
   so the object holds nothing. */
static struct { int unused; } projection;

void *GetProjection(void)
{
    return &projection;
}
