/*
 * Stand-in for user32.dll on Linux: only SendMessageW, the one member Funcoes calls.
 * Built into libuser32.so beside the program (Mono resolves DllImport("user32.dll") to it).
 * As on Windows, it hands the message to the window procedure of hWnd on the calling thread
 * and returns when that has run; under Mono the window is a Windows Forms window, reached
 * through System.Windows.Forms.NativeWindow.WndProc(IntPtr, Msg, IntPtr, IntPtr).
 */
#include <stdint.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>
#include <mono/metadata/threads.h>

int SendMessageW(void *hWnd, unsigned int Msg, void *wParam, void *lParam)
{
    static MonoMethod *wndProc;
    MonoObject *exc = NULL;
    MonoObject *result;
    void *args[4];
    int msg = (int)Msg;

    /* The caller's own domain, where its windows are; the root one for a thread Mono does not know. */
    mono_thread_attach(mono_domain_get() != NULL ? mono_domain_get() : mono_get_root_domain());
    if (wndProc == NULL)
    {
        /* No Windows Forms loaded: no window can exist. */
        MonoImage *forms = mono_image_loaded("System.Windows.Forms");
        if (forms == NULL)
            return 0;
        wndProc = mono_class_get_method_from_name(
            mono_class_from_name(forms, "System.Windows.Forms", "NativeWindow"), "WndProc", 4);
    }
    args[0] = &hWnd;
    args[1] = &msg;
    args[2] = &wParam;
    args[3] = &lParam;
    result = mono_runtime_invoke(wndProc, NULL, args, &exc);
    if (result == NULL)
        return 0;
    return (int)*(intptr_t *)mono_object_unbox(result);
}
