/* Stands in for ws2_32 (Winsock) over BSD sockets: WSAStartup, WSACleanup, WSAGetLastError, socket,
   connect, send, recv, select (Winsock fd_set and 32-bit timeval), ioctlsocket and closesocket.
   Each failing call leaves its Winsock error code for WSAGetLastError of the same thread. */
#include "win32.h"
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/syscall.h>

static __thread int lasterr;

static int fail(int e)   /* keeps the Winsock code for errno e; returns SOCKET_ERROR */
{
    static const short map[][2] = {
        { EINTR, 10004 }, { EBADF, 10038 }, { EACCES, 10013 }, { EFAULT, 10014 }, { EINVAL, 10022 },
        { EMFILE, 10024 }, { EAGAIN, 10035 }, { EINPROGRESS, 10035 }, { EALREADY, 10037 },
        { ENOTSOCK, 10038 }, { EMSGSIZE, 10040 }, { EPROTONOSUPPORT, 10043 }, { EAFNOSUPPORT, 10047 },
        { EADDRINUSE, 10048 }, { EADDRNOTAVAIL, 10049 }, { ENETDOWN, 10050 }, { ENETUNREACH, 10051 },
        { ECONNABORTED, 10053 }, { ECONNRESET, 10054 }, { EPIPE, 10054 }, { ENOBUFS, 10055 },
        { EISCONN, 10056 }, { ENOTCONN, 10057 }, { ESHUTDOWN, 10058 }, { ETIMEDOUT, 10060 },
        { ECONNREFUSED, 10061 }, { EHOSTUNREACH, 10065 } };
    lasterr = 10000 + e;
    for (unsigned i = 0; i < sizeof map / sizeof *map; i++)
        if (map[i][0] == e) lasterr = map[i][1];
    return -1;
}

int WSAGetLastError(void) { return lasterr; }
int WSACleanup(void) { return 0; }

int WSAStartup(uint16_t version, uint16_t *data)   /* WSAData: wVersion, wHighVersion first */
{
    if (!data) return 10014;
    data[0] = (version & 0xFF) * 256 + (version >> 8) > 0x0202 ? 0x0202 : version;
    data[1] = 0x0202;
    return 0;
}

EXPORT(uint32_t, socket, (int af, int type, int protocol))
{
    long s = syscall(SYS_socket, af, type, protocol);
    return s < 0 ? fail(errno) : s;   /* INVALID_SOCKET is ~0 */
}

EXPORT(int, connect, (uint32_t s, const void *addr, int len))
{
    return syscall(SYS_connect, (int)s, addr, len) < 0 ? fail(errno) : 0;
}

EXPORT(int, send, (uint32_t s, const char *buf, int n, int flags))
{
    long r = sendto(s, buf, n, flags | MSG_NOSIGNAL, 0, 0);
    return r < 0 ? fail(errno) : r;
}

EXPORT(int, recv, (uint32_t s, char *buf, int n, int flags))
{
    long r = recvfrom(s, buf, n, flags, 0, 0);
    return r < 0 ? fail(errno) : r;
}

int closesocket(uint32_t s) { return close(s) < 0 ? fail(errno) : 0; }

int ioctlsocket(uint32_t s, int cmd, uint32_t *arg)   /* FIONBIO only */
{
    int fl = fcntl(s, F_GETFL);
    if (fl < 0 || cmd != (int)0x8004667E) return fail(fl < 0 ? errno : EINVAL);
    return fcntl(s, F_SETFL, *arg ? fl | O_NONBLOCK : fl & ~O_NONBLOCK) < 0 ? fail(errno) : 0;
}

typedef struct { uint32_t count, fd[64]; } fdset;

/* Readable: data, end of stream or reset. Writable: connected and able to send. Except: the
   connect failed (its error then goes to WSAGetLastError) or out-of-band data. Each set is
   rewritten to the sockets found ready; the result counts them over all three sets. */
EXPORT(int, select, (int nfds, fdset *r, fdset *w, fdset *e, const int32_t *tv))
{
    static const short want[3] = { POLLIN, POLLOUT, POLLPRI };
    static const short found[3] = { POLLIN | POLLHUP | POLLERR, POLLOUT, POLLPRI | POLLERR };
    fdset *set[3] = { r, w, e };
    struct pollfd p[192];
    int n = 0, ready = 0, k, i, j;
    for (k = 0; k < 3; k++)
        for (i = 0; set[k] && i < (int)set[k]->count && i < 64; i++)
            p[n++] = (struct pollfd){ set[k]->fd[i], want[k], 0 };
    if (poll(p, n, tv ? tv[0] * 1000 + (tv[1] + 999) / 1000 : -1) < 0) return fail(errno);
    for (n = k = 0; k < 3; k++) {
        for (i = j = 0; set[k] && i < (int)set[k]->count && i < 64; i++, n++) {
            int err = 0;
            socklen_t len = sizeof err;
            if (p[n].revents & POLLNVAL) return fail(EBADF);
            if (p[n].revents & POLLERR && k && !getsockopt(p[n].fd, SOL_SOCKET, SO_ERROR, &err, &len) && err)
                fail(err);
            if (p[n].revents & found[k] && !(k == 1 && p[n].revents & POLLERR))
                set[k]->fd[j++] = set[k]->fd[i];
        }
        if (set[k]) ready += set[k]->count = j;
    }
    return ready;
}
