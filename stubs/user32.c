/* Stand-in for the two functions of Windows' user32.dll that the program calls, so that it runs
 * under Mono on Linux. Under Mono, Bitmap.GetHicon hands out a libgdiplus image, so destroying
 * the icon disposes of that image. */
#include <dlfcn.h>

int SetProcessDPIAware(void) { return 1; }

int DestroyIcon(void *icon) {
    static int (*dispose)(void *);
    if (!dispose) {
        void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY);
        if (gdiplus) dispose = (int (*)(void *))dlsym(gdiplus, "GdipDisposeImage");
    }
    return icon && dispose && dispose(icon) == 0;
}
