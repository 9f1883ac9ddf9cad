/*
 * Stand-in for the Windows host, not part of the product: the five Win32 calls that the
 * DirectAccess client (003_comcydalixdirectaccessmanager) makes, so that its own code runs
 * under Mono on Linux. One process, one security descriptor held in memory, and POSIX
 * signals in place of console events (SIGINT: Ctrl+C, SIGTERM: close).
 */
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef BOOL (*HandlerRoutine)(uint32_t ctrlType);

#define ERROR_INSUFFICIENT_BUFFER 122
#define CTRL_C_EVENT 0
#define CTRL_CLOSE_EVENT 2

/* A self-relative descriptor (revision 1, SE_DACL_PRESENT | SE_SELF_RELATIVE) whose DACL,
 * at offset 20, is an empty ACL (revision 2, size 8, no entries). */
static unsigned char initial_descriptor[28] = {
    1, 0, 0x04, 0x80, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 20, 0, 0, 0,
    2, 0, 8, 0, 0, 0, 0, 0
};
static unsigned char *descriptor = initial_descriptor;
static uint32_t descriptor_length = sizeof initial_descriptor;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static HandlerRoutine ctrl_handler;
static int signal_pipe[2] = { -1, -1 };

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

BOOL GetKernelObjectSecurity(void *handle, int32_t information, unsigned char *buffer,
                             uint32_t length, uint32_t *length_needed)
{
    BOOL ok;
    pthread_mutex_lock(&lock);
    *length_needed = descriptor_length;
    ok = length >= descriptor_length;
    if (ok)
        memcpy(buffer, descriptor, descriptor_length);
    else
        errno = ERROR_INSUFFICIENT_BUFFER;
    pthread_mutex_unlock(&lock);
    return ok;
}

static uint32_t read32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* The end of a self-relative descriptor is the furthest end of its owner, group, SACL and DACL. */
static uint32_t self_relative_length(const unsigned char *sd)
{
    uint32_t end = 20;
    for (int part = 0; part < 4; part++) {
        uint32_t offset = read32(sd + 4 + 4 * part);
        uint32_t size = part < 2 ? 8 + 4 * (uint32_t)sd[offset + 1] : (uint32_t)(sd[offset + 2] | sd[offset + 3] << 8);
        if (offset != 0 && offset + size > end)
            end = offset + size;
    }
    return end;
}

BOOL SetKernelObjectSecurity(void *handle, int32_t information, const unsigned char *new_descriptor)
{
    uint32_t length = self_relative_length(new_descriptor);
    unsigned char *copy = malloc(length);
    if (copy == NULL)
        return 0;
    memcpy(copy, new_descriptor, length);
    pthread_mutex_lock(&lock);
    if (descriptor != initial_descriptor)
        free(descriptor);
    descriptor = copy;
    descriptor_length = length;
    pthread_mutex_unlock(&lock);
    return 1;
}

static void on_signal(int sig)
{
    unsigned char byte = (unsigned char)sig;
    ssize_t written = write(signal_pipe[1], &byte, 1);
    (void)written;
}

/* The handler runs here, on a thread of the stand-in's own, never inside the signal handler. */
static void *dispatch_signals(void *unused)
{
    unsigned char sig;
    while (read(signal_pipe[0], &sig, 1) == 1) {
        HandlerRoutine handler = ctrl_handler;
        if (handler != NULL)
            handler(sig == SIGINT ? CTRL_C_EVENT : CTRL_CLOSE_EVENT);
        if (sig == SIGTERM) {
            signal(SIGTERM, SIG_DFL);
            raise(SIGTERM);
        }
    }
    return NULL;
}

BOOL SetConsoleCtrlHandler(HandlerRoutine handler, BOOL add)
{
    ctrl_handler = add ? handler : NULL;
    if (signal_pipe[0] < 0) {
        pthread_t thread;
        struct sigaction action;
        if (pipe(signal_pipe) != 0 || pthread_create(&thread, NULL, dispatch_signals, NULL) != 0)
            return 0;
        memset(&action, 0, sizeof action);
        action.sa_handler = on_signal;
        sigemptyset(&action.sa_mask);
        action.sa_flags = SA_RESTART;
        sigaction(SIGINT, &action, NULL);
        sigaction(SIGTERM, &action, NULL);
    }
    return 1;
}

BOOL LockWorkStation(void)
{
    fprintf(stderr, "LockWorkStation: the workstation is locked\n");
    return 1;
}
