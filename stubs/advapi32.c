/* Stand-in for Windows' advapi32.dll off Windows: the three registry calls of src/Comstatic.cs.
 * This machine has no Hardware\DEVICEMAP\SERIALCOMM key, so the key is never found and the
 * library falls back to SerialPort.GetPortNames(). */

int RegOpenKeyA(void *hKey, const char *lpSubKey, void **phkResult)
{
    return 2; /* ERROR_FILE_NOT_FOUND */
}

int RegEnumValueA(void *hKey, int dwIndex, char *lpValueName, int *lpcbValueName, int *lpReserved,
                  int *lpType, char *lpData, int *lpcbData)
{
    return 0x103; /* ERROR_NO_MORE_ITEMS */
}

int RegCloseKey(void *hKey)
{
    return 0;
}
