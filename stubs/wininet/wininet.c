/* Stand-in for Windows' wininet.dll, built off Windows into libwininet.so beside the program and
   the tests. Only InternetSetOption, which tells running programs that the proxy settings in the
   registry changed: there is nobody to tell here, so it reports success. */
int InternetSetOption(void *hInternet, int dwOption, void *lpBuffer, int dwBufferLength)
{
    return 1;
}
