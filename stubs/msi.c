/*
 * Stand-in for Windows Installer's msi.dll, which these machines lack: built as libmsi.so, which
 * Mono loads for DllImport("msi") in src/Setup.cs. It exports the two functions that Setup.cs
 * declares and answers them from the record of installed products that stubs/msiexec keeps: one
 * file a product in $MSI_STANDIN_PRODUCTS (default ~/.msi-standin), named by its product code in
 * upper case and holding NAME=VALUE lines.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Opens the record of a product, whatever the case of its code; NULL when it is not installed. */
static FILE *open_record(const char *product)
{
    char path[4096];
    const char *folder = getenv("MSI_STANDIN_PRODUCTS");
    int length;

    if (folder != NULL && *folder != '\0')
        length = snprintf(path, sizeof path, "%s/", folder);
    else
        length = snprintf(path, sizeof path, "%s/.msi-standin/", getenv("HOME"));
    for (; *product != '\0' && length < (int)sizeof path - 1; product++)
        path[length++] = (char)toupper((unsigned char)*product);
    path[length] = '\0';
    return fopen(path, "r");
}

/* 5 (Default) for an installed product, -1 (Unknown) otherwise. */
int MsiQueryProductState(const char *product)
{
    FILE *record = open_record(product);

    if (record == NULL)
        return -1;
    fclose(record);
    return 5;
}

/*
 * Copies a recorded property into value and sets valueSize, in characters, to its length: 0, or
 * 1605 (UnknownProduct), 1608 (UnknownProperty), or 234 (MoreData) with the length needed.
 */
unsigned MsiGetProductInfo(const char *product, const char *property, char *value, int *valueSize)
{
    char line[4096];
    size_t nameLength = strlen(property);
    unsigned result = 1608;
    FILE *record = open_record(product);

    if (record == NULL)
        return 1605;
    while (fgets(line, sizeof line, record) != NULL)
    {
        if (strncmp(line, property, nameLength) == 0 && line[nameLength] == '=')
        {
            char *found = line + nameLength + 1;
            int length = (int)strcspn(found, "\r\n");

            found[length] = '\0';
            result = length < *valueSize ? 0 : 234;
            if (result == 0)
                memcpy(value, found, length + 1);
            *valueSize = length;
            break;
        }
    }
    fclose(record);
    return result;
}
