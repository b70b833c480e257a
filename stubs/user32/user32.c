/* Stand-in for Windows' user32 under Mono: only the two calls MainWindow makes to drag the
   window. The window manager moves windows here, so both do nothing and answer success. */
int ReleaseCapture(void) { return 1; }

long SendMessage(void *handle, int message, long wParam, long lParam) { return 0; }
