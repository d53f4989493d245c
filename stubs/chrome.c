/*
 * Stand-in for the browsers (chrome.exe and msedge.exe, the same program built twice) that the
 * helper starts on Linux, where neither Windows browser runs. It is not a browser: it takes
 * --user-data-dir=DIR and the URL (its last argument) and, after half a second of starting up as a
 * browser does, creates DIR and DIR/lockfile and holds the lockfile as Windows holds an open
 * browser's lockfile, by the immutable attribute, so that the file cannot be deleted while it
 * runs. With DISPLAY set it shows a window titled with the URL, with _NET_WM_PID, that takes the
 * input focus once mapped; without it, it only waits.
 *
 * On SIGTERM (taskkill without /F) it releases and deletes the lockfile and exits 0. However else
 * it ends, a detached copy of itself started with "--type=lock" releases the lockfile and leaves
 * it behind, as a crashed browser does. It never writes to stdout and keeps none of the helper's
 * pipes open. Paths may be given the Windows way, with backslashes.
 */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <linux/fs.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/select.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>

static volatile sig_atomic_t closing;

static void on_term(int sig) { (void)sig; closing = 1; }

/* Sets or clears the immutable attribute of a file. */
static void set_immutable(const char *path, int on)
{
    int fd = open(path, O_RDONLY | O_NONBLOCK);
    int flags;
    if (fd < 0) return;
    if (ioctl(fd, FS_IOC_GETFLAGS, &flags) == 0) {
        flags = on ? flags | FS_IMMUTABLE_FL : flags & ~FS_IMMUTABLE_FL;
        ioctl(fd, FS_IOC_SETFLAGS, &flags);
    }
    close(fd);
}

/* Creates a folder and its parents. */
static void make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(path, 0755); *p = '/'; }
    mkdir(path, 0755);
}

/* Starts the lock keeper, detached (setsid and a double fork) so that a kill of this process's
   tree misses it. It waits until this process ends and its end of the pipe closes. */
static void start_lock_keeper(const char *lockfile)
{
    char self[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    int pipe_fds[2];
    if (n < 0 || pipe(pipe_fds) != 0) return;
    self[n] = 0;
    pid_t child = fork();
    if (child == 0) {
        setsid();
        if (fork() == 0) {
            dup2(pipe_fds[0], 0);
            close(pipe_fds[0]);
            close(pipe_fds[1]);
            execl(self, self, "--type=lock", lockfile, (char *)NULL);
        }
        _exit(0);
    }
    close(pipe_fds[0]);
    waitpid(child, NULL, 0);
}

/* Shows a window titled with the URL and waits for SIGTERM. */
static void show_window(Display *display, const char *url)
{
    Window window = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 640, 480, 0, 0,
                                        WhitePixel(display, DefaultScreen(display)));
    unsigned long pid = (unsigned long)getpid();
    XStoreName(display, window, url);
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32,
                    PropModeReplace, (unsigned char *)&pid, 1);
    XSelectInput(display, window, StructureNotifyMask);
    XMapWindow(display, window);
    XFlush(display);
    while (!closing) {
        while (XPending(display)) {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type == MapNotify)
                XSetInputFocus(display, window, RevertToParent, CurrentTime);
        }
        fd_set fds;
        struct timeval wait = { 0, 200000 };
        FD_ZERO(&fds);
        FD_SET(ConnectionNumber(display), &fds);
        select(ConnectionNumber(display) + 1, &fds, NULL, NULL, &wait);
    }
}

int main(int argc, char **argv)
{
    if (argc == 3 && strcmp(argv[1], "--type=lock") == 0) {
        /* Only the lockfile that this browser made: a later browser's has another inode. */
        struct stat before, after;
        char byte;
        if (stat(argv[2], &before) != 0) return 0;
        while (read(0, &byte, 1) < 0 && errno == EINTR) {}
        if (stat(argv[2], &after) == 0 && after.st_ino == before.st_ino)
            set_immutable(argv[2], 0);
        return 0;
    }

    const char *option = "--user-data-dir=";
    char dir[PATH_MAX] = "", lockfile[PATH_MAX + 16];
    for (int i = 1; i < argc; i++)
        if (strncmp(argv[i], option, strlen(option)) == 0)
            strncpy(dir, argv[i] + strlen(option), sizeof dir - 1);
    if (!dir[0]) return 2;
    for (char *p = dir; *p; p++)
        if (*p == '\\') *p = '/';

    int null = open("/dev/null", O_RDWR);
    for (int fd = 0; fd < 3; fd++) dup2(null, fd);
    if (null > 2) close(null);

    struct sigaction term = { 0 };
    term.sa_handler = on_term;
    sigaction(SIGTERM, &term, NULL);

    usleep(500000);
    make_dirs(dir);
    snprintf(lockfile, sizeof lockfile, "%s/lockfile", dir);
    close(open(lockfile, O_WRONLY | O_CREAT, 0644));
    set_immutable(lockfile, 1);
    start_lock_keeper(lockfile);

    Display *display = getenv("DISPLAY") ? XOpenDisplay(NULL) : NULL;
    if (display)
        show_window(display, argv[argc - 1]);
    else
        while (!closing) pause();

    set_immutable(lockfile, 0);
    unlink(lockfile);
    return 0;
}
