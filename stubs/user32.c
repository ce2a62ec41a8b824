/*
 * Stand-in for Windows' user32.dll under Mono on Linux: the two calls the
 * messenger P/Invokes (SendMessage from src/ChatForm.cs, FlashWindowEx from
 * src/ContactListForm.cs) do nothing and return 0.
 */
#include <stdint.h>

intptr_t SendMessage(void *hwnd, int32_t msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

int32_t FlashWindowEx(void *info)
{
    (void)info;
    return 0;
}
