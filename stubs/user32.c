/* user32.dll の代わり（スタンドイン）。Windows 本体ではありません。
 * Linux の Mono で動かすため、Native.cs が呼ぶ関数だけを X11 (Xlib, XFixes, XTest) で行う。
 * フォームへのメッセージは Mono の Windows Forms が読む _SWF_PostMessageAtom の ClientMessage で送る。
 * gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXfixes -lXtst -lpthread */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <ctype.h>
#include <string.h>

#define WM_CLIPBOARDUPDATE 0x031D
#define WM_HOTKEY 0x0312

typedef struct { unsigned short vk, scan; unsigned int flags, time; void *extra; } KEYBDINPUT;
typedef struct { unsigned int type; KEYBDINPUT ki; long long pad; } INPUT;
typedef struct { Window h; int id, code, down, norepeat; unsigned int mods; } HOTKEY;

static Display *d;                 /* 呼び出し側のスレッド用 */
static Display *w;                 /* 見張りのスレッド用（選択の変化、ホットキー） */
static Atom CLIPBOARD, TARGETS, POST, PROP;
static Window listener, me;
static HOTKEY keys[16];
static int nkeys, grab_failed;
static Atom targets[256];
static int ntargets;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void post(Window h, long msg, long wp)
{
    XEvent e;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = h;
    e.xclient.message_type = POST;
    e.xclient.format = 32;
    e.xclient.data.l[0] = h;
    e.xclient.data.l[1] = msg;
    e.xclient.data.l[2] = wp;
    XSendEvent(w, h, False, 0, &e);
    XFlush(w);
}

static void *watch(void *arg)
{
    int fixes, err;
    Time last = 0;
    XFixesQueryExtension(w, &fixes, &err);
    for (;;)
    {
        XEvent e;
        XNextEvent(w, &e);
        if (e.type == fixes + XFixesSelectionNotify)
        {
            XFixesSelectionNotifyEvent *s = (XFixesSelectionNotifyEvent *)&e;
            /* Mono の書き込みは同じ時刻で何度も持ち主が変わる。1 回の書き込みは 1 回の通知に */
            if (s->owner == None || s->selection_timestamp == last) continue;
            last = s->selection_timestamp;
            XConvertSelection(w, CLIPBOARD, TARGETS, PROP, me, CurrentTime);
            XFlush(w);
        }
        else if (e.type == SelectionNotify && e.xselection.requestor == me)
        {
            Atom type; int format; unsigned long n = 0, rest; unsigned char *data = NULL;
            pthread_mutex_lock(&lock);
            ntargets = 0;
            if (e.xselection.property != None
                && XGetWindowProperty(w, me, PROP, 0, 256, True, XA_ATOM, &type, &format, &n, &rest, &data) == Success
                && data && format == 32)
                for (ntargets = 0; ntargets < (int)n && ntargets < 256; ntargets++) targets[ntargets] = ((Atom *)data)[ntargets];
            pthread_mutex_unlock(&lock);
            if (data) XFree(data);
            if (listener) post(listener, WM_CLIPBOARDUPDATE, 0);
        }
        else if (e.type == KeyPress || e.type == KeyRelease)
        {
            unsigned int mods = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < nkeys; i++)
            {
                HOTKEY *k = &keys[i];
                if (k->code != (int)e.xkey.keycode) continue;
                if (e.type == KeyRelease) { k->down = 0; continue; }   /* Alt を先に離すこともある */
                if (k->mods != mods) continue;
                if (!(k->down && k->norepeat)) post(k->h, WM_HOTKEY, k->id);
                k->down = 1;
            }
        }
    }
    return arg;
}

static void init(void)
{
    static pthread_t t;
    XInitThreads();
    d = XOpenDisplay(NULL);
    w = XOpenDisplay(NULL);
    if (!d || !w) return;
    CLIPBOARD = XInternAtom(w, "CLIPBOARD", False);
    TARGETS = XInternAtom(w, "TARGETS", False);
    POST = XInternAtom(w, "_SWF_PostMessageAtom", False);
    PROP = XInternAtom(w, "SOLLATRO_TARGETS", False);
    me = XCreateSimpleWindow(w, DefaultRootWindow(w), 0, 0, 1, 1, 0, 0, 0);
    XkbSetDetectableAutoRepeat(w, True, NULL);   /* 押しっぱなしでも KeyRelease を挟まない */
    XFixesSelectSelectionInput(w, DefaultRootWindow(w), CLIPBOARD, XFixesSetSelectionOwnerNotifyMask);
    XFlush(w);
    pthread_create(&t, NULL, watch, NULL);
}

static int open_x(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, init);
    return d && w;
}

int AddClipboardFormatListener(Window h)
{
    if (!open_x()) return 0;
    listener = h;
    return 1;
}

static int trap(Display *dpy, XErrorEvent *e)
{
    grab_failed = 1;
    return 0;
}

int RegisterHotKey(Window h, int id, unsigned int mod, unsigned int vk)
{
    if (!open_x() || nkeys == 16) return 0;
    HOTKEY k = { h, id, XKeysymToKeycode(w, tolower(vk)), 0, (mod & 0x4000) != 0, 0 };
    if (mod & 1) k.mods |= Mod1Mask;
    if (mod & 2) k.mods |= ControlMask;
    if (mod & 4) k.mods |= ShiftMask;
    if (mod & 8) k.mods |= Mod4Mask;
    XSync(w, False);
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(trap);
    grab_failed = 0;
    unsigned int locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };   /* CapsLock, NumLock があっても */
    for (int i = 0; i < 4; i++)
        XGrabKey(w, k.code, k.mods | locks[i], DefaultRootWindow(w), False, GrabModeAsync, GrabModeAsync);
    XSync(w, False);
    XSetErrorHandler(old);
    if (grab_failed)
    {
        for (int i = 0; i < 4; i++) XUngrabKey(w, k.code, k.mods | locks[i], DefaultRootWindow(w));
        XFlush(w);
        return 0;
    }
    int i = 0;
    while (i < nkeys && !(keys[i].code == k.code && keys[i].mods == k.mods)) i++;   /* 同じキーは新しい窓へ */
    keys[i] = k;
    if (i == nkeys) nkeys++;
    return 1;
}

Window GetForegroundWindow(void)
{
    Window f = None; int revert;
    if (open_x()) XGetInputFocus(d, &f, &revert);
    return f;
}

int SetForegroundWindow(Window h)
{
    if (!open_x()) return 0;
    XSetInputFocus(d, h, RevertToParent, CurrentTime);
    XFlush(d);
    return 1;
}

unsigned int RegisterClipboardFormat(const char *name)
{
    return open_x() ? (unsigned int)XInternAtom(d, name, False) : 0;
}

int IsClipboardFormatAvailable(unsigned int f)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < ntargets; i++) if (targets[i] == f) found = 1;
    pthread_mutex_unlock(&lock);
    return found;
}

int SetProcessDPIAware(void)
{
    return 1;
}

/* EM_SETCUEBANNER など：X には無いので何もしない */
long SendMessage(Window h, int msg, long wp, const void *lp)
{
    return 0;
}

Window GetClipboardOwner(void)
{
    return open_x() ? XGetSelectionOwner(d, CLIPBOARD) : None;
}

/* その窓の _NET_WM_PID（無ければ 0） */
unsigned int GetWindowThreadProcessId(Window h, unsigned int *pid)
{
    Atom type; int format; unsigned long n, rest; unsigned char *data = NULL;
    *pid = 0;
    if (h && open_x()
        && XGetWindowProperty(d, h, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                              &type, &format, &n, &rest, &data) == Success && data && n == 1)
        *pid = (unsigned int)*(unsigned long *)data;
    if (data) XFree(data);
    return *pid;
}

unsigned int SendInput(unsigned int n, const void *inputs, int size)
{
    unsigned int sent = 0;
    if (!open_x()) return 0;
    for (unsigned int i = 0; i < n; i++)
    {
        const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * size);
        if (in->type != 1) continue;
        KeySym sym = in->ki.vk == 0x11 ? XK_Control_L : (KeySym)tolower(in->ki.vk);
        XTestFakeKeyEvent(d, XKeysymToKeycode(d, sym), !(in->ki.flags & 2), CurrentTime);
        sent++;
    }
    XFlush(d);
    return sent;
}
