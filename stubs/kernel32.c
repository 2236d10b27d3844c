/* Stand-in for kernel32.dll: only WaitForSingleObject, on the eventfd that rapi.c hands out
 * as heRapiInit. */
#include <poll.h>
#include <stdint.h>

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFFu

/* A handle's upper half is unused, so only its lower 32 bits are taken; INFINITE is -1 to poll. */
uint32_t WaitForSingleObject(uint32_t handle, uint32_t milliseconds)
{
    struct pollfd event = { .fd = (int)handle, .events = POLLIN };
    int ready = poll(&event, 1, (int)milliseconds);
    if (ready < 0 || (event.revents & POLLNVAL))
        return WAIT_FAILED;
    return ready ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}
