/* Stand-in for Windows' user32.dll, built as libuser32.dll.so on LD_LIBRARY_PATH: Mono looks
 * there for MainForm's [DllImport("user32.dll")]. Only FlashWindowEx, which MainForm calls to
 * flash the window; there is no taskbar to flash, so it reports success. */
int FlashWindowEx(void *info) { (void)info; return 1; }
