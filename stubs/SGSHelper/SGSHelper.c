/* Stand-in of the native SGSHelper library (not rebuilt here): CatalogAPI calls CoreInit once at
   start on Linux; this stand-in has no core to set up, so it does nothing. */
void CoreInit(void)
{
}
