/* Stand-in for the Windows desktop calls (user32.dll, dwmapi.dll, kernel32.dll) that DesktopWindow
 * declares, for running the window under Mono off Windows. Built by the window's build into
 * libwin32.so beside the window exe; app.config's dllmap entries send the three DLL names here.
 * It answers as a desktop without a compositor: composition off, no DWM attributes, no capture,
 * no printing of windows and no foreground tracking. */
#define _GNU_SOURCE
#include <unistd.h>
#include <sys/syscall.h>

#define E_NOTIMPL ((int)0x80004001)

int DwmIsCompositionEnabled(int *enabled) { *enabled = 0; return 0; }
int DwmSetWindowAttribute(void *hwnd, int attribute, int *value, int size) { return E_NOTIMPL; }
int DwmGetWindowAttribute(void *hwnd, int attribute, int *value, int size) { return E_NOTIMPL; }
int DwmExtendFrameIntoClientArea(void *hwnd, void *margins) { return E_NOTIMPL; }

int SetProcessDpiAwarenessContext(void *value) { return 0; }
int PrintWindow(void *hwnd, void *dc, unsigned flags) { return 0; }
int AttachThreadInput(unsigned from, unsigned to, int attach) { return 0; }
int ReleaseCapture(void) { return 1; }
int SetForegroundWindow(void *hwnd) { return 1; }
int ShowWindow(void *hwnd, int command) { return 1; }
int IsWindowEnabled(void *hwnd) { return 1; }
void *SendMessage(void *hwnd, int message, void *wparam, void *lparam) { return 0; }
void *GetWindow(void *hwnd, unsigned command) { return 0; }
void *GetForegroundWindow(void) { return 0; }
unsigned GetWindowThreadProcessId(void *hwnd, void *process) { return 0; }

unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }
