/* Stand-in for Windows' user32.dll under Mono on Linux: a plain desktop with no windows.
 * Every function the program declares answers as Windows does when there is no such window;
 * the cursor position is kept so that GetCursorPos reads back what SetCursorPos set. */
#include <stdint.h>
#include <stddef.h>

typedef int32_t BOOL;
typedef void *HWND;
typedef struct { int32_t x, y; } POINT;

static POINT cursor;

HWND WindowFromPoint(POINT point) { (void)point; return NULL; }
BOOL IsChild(HWND parent, HWND window) { (void)parent; (void)window; return 0; }
HWND GetAncestor(HWND window, uint32_t flags) { (void)window; (void)flags; return NULL; }
HWND GetWindow(HWND window, uint32_t command) { (void)window; (void)command; return NULL; }
HWND GetForegroundWindow(void) { return NULL; }
BOOL SetForegroundWindow(HWND window) { (void)window; return 0; }
void keybd_event(uint8_t key, uint8_t scan, uint32_t flags, uintptr_t extra) { (void)key; (void)scan; (void)flags; (void)extra; }
BOOL SetCursorPos(int32_t x, int32_t y) { cursor.x = x; cursor.y = y; return 1; }
BOOL GetCursorPos(POINT *point) { if (!point) return 0; *point = cursor; return 1; }
/* No display: every metric, the virtual screen included, reads 0. */
int32_t GetSystemMetrics(int32_t index) { (void)index; return 0; }
/* No input desktop: nothing is sent. */
uint32_t SendInput(uint32_t count, void *inputs, int32_t size) { (void)count; (void)inputs; (void)size; return 0; }
BOOL IsZoomed(HWND window) { (void)window; return 0; }
BOOL GetWindowRect(HWND window, void *rect) { (void)window; (void)rect; return 0; }
BOOL GetMonitorInfo(void *monitor, void *info) { (void)monitor; (void)info; return 0; }
void *MonitorFromWindow(HWND window, uint32_t flags) { (void)window; (void)flags; return NULL; }
BOOL ShowWindowAsync(HWND window, int32_t command) { (void)window; (void)command; return 0; }
BOOL ShowOwnedPopups(HWND window, BOOL show) { (void)window; (void)show; return 0; }
BOOL IsIconic(HWND window) { (void)window; return 0; }
BOOL IsWindow(HWND window) { (void)window; return 0; }
BOOL IsWindowVisible(HWND window) { (void)window; return 0; }
uint32_t GetWindowThreadProcessId(HWND window, uint32_t *processId) { (void)window; if (processId) *processId = 0; return 0; }
BOOL GetGUIThreadInfo(uint32_t threadId, void *info) { (void)threadId; (void)info; return 0; }
/* No input since start: the last input time stays 0. */
BOOL GetLastInputInfo(uint32_t *info) { if (!info) return 0; info[1] = 0; return 1; }
BOOL SetProcessDpiAwarenessContext(void *context) { (void)context; return 1; }
BOOL SetProcessDPIAware(void) { return 1; }
