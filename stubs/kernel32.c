/* Stand-in for Windows' kernel32 GetUserDefaultUILanguage, which Mono lacks.
   UiLanguagePolicy asks it in Auto mode. Built as stubs/libkernel32.so and
   loaded with LD_PRELOAD; it answers a LANGID from LANG: 0x0419 (Russian)
   when LANG starts with "ru", else 0x0409 (English). */
#include <stdlib.h>
#include <string.h>

unsigned short GetUserDefaultUILanguage(void)
{
    const char *lang = getenv("LANG");
    return lang != NULL && strncmp(lang, "ru", 2) == 0 ? 0x0419 : 0x0409;
}
