/* Plain stand-in for dwmapi.dll (the Desktop Window Manager): no first-commit file imports a dwmapi function yet.
   The window attributes and composition queries the missing WindowsAPI wrapper declares go here, answering as a
   composited desktop with default attributes would. */

#include "win32.h"
