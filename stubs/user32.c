/* Stand-in for user32.dll (Windows) over X11, for the native host's --foreground-app: the window
   that has the input focus, its _NET_WM_PID and its title. Mono finds it as libuser32.so on
   LD_LIBRARY_PATH. */
#include <iconv.h>
#include <stdint.h>
#include <string.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

static Display *display(void) {
  static Display *opened;
  if (!opened) opened = XOpenDisplay(NULL);
  return opened;
}

static uint32_t window_pid(Window window) {
  Atom type;
  int format;
  unsigned long count, left;
  unsigned char *data = NULL;
  uint32_t pid = 0;
  if (XGetWindowProperty(display(), window, XInternAtom(display(), "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                         &type, &format, &count, &left, &data) == Success && data && count == 1 && format == 32)
    pid = (uint32_t)*(unsigned long *)data;
  if (data) XFree(data);
  return pid;
}

uintptr_t GetForegroundWindow(void) {
  Window window, root, parent, *children;
  unsigned int count;
  int revert;
  if (!display()) return 0;
  XGetInputFocus(display(), &window, &revert);
  while (window != None && window != PointerRoot) {
    if (window_pid(window)) return window;
    if (!XQueryTree(display(), window, &root, &parent, &children, &count)) break;
    if (children) XFree(children);
    if (window == root) break;
    window = parent;
  }
  return 0;
}

uint32_t GetWindowThreadProcessId(uintptr_t window, uint32_t *process_id) {
  uint32_t pid = display() && window ? window_pid(window) : 0;
  if (process_id) *process_id = pid;
  return pid;
}

int GetWindowTextW(uintptr_t window, uint16_t *text, int maximum) {
  XTextProperty property;
  char **list = NULL;
  int count = 0;
  char *out = (char *)text;
  if (maximum <= 0) return 0;
  if (display() && (XGetTextProperty(display(), window, &property, XInternAtom(display(), "_NET_WM_NAME", False))
                    || XGetTextProperty(display(), window, &property, XA_WM_NAME))) {
    if (Xutf8TextPropertyToTextList(display(), &property, &list, &count) >= Success && count > 0) {
      /* UTF-8 to UTF-16, cut to the buffer with room left for the terminating zero. */
      char *in = list[0];
      size_t in_left = strlen(in), out_left = (size_t)(maximum - 1) * 2;
      iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
      if (convert != (iconv_t)-1) {
        iconv(convert, &in, &in_left, &out, &out_left);
        iconv_close(convert);
      }
    }
    if (list) XFreeStringList(list);
    XFree(property.value);
  }
  int written = (int)((out - (char *)text) / 2);
  text[written] = 0;
  return written;
}
