/* Stand-in for Windows' dwmapi.dll, over X11: not Windows, only DwmGetWindowAttribute, which
 * WindowService imports. X has no invisible border, so the extended frame bounds are the
 * window's rectangle, as the user32 stand-in gives it. */
#include <stdint.h>

typedef struct { int left, top, right, bottom; } RECT;
extern int GetWindowRect(unsigned long hwnd, RECT *rect);

int32_t DwmGetWindowAttribute(unsigned long hwnd, uint32_t attribute, void *value, uint32_t size)
{
    enum { DWMWA_EXTENDED_FRAME_BOUNDS = 9 };
    const int32_t S_OK = 0, E_INVALIDARG = (int32_t)0x80070057, E_HANDLE = (int32_t)0x80070006;
    if (attribute != DWMWA_EXTENDED_FRAME_BOUNDS || size < sizeof(RECT)) return E_INVALIDARG;
    return GetWindowRect(hwnd, (RECT *)value) ? S_OK : E_HANDLE;
}
