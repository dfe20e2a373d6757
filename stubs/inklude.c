/*
 * Stand-in for the native library Inklude.dll, which can't be had here: only the
 * exports that velririo's DllImports call (CSharedMemory, uzCSharedMemory and
 * uzCTcpClient), written from those callers. Named shared memory over POSIX
 * shm_open and mmap, and a TCP client over plain sockets.
 * Build: gcc -shared -fPIC -o stubs/libInklude.so stubs/inklude.c
 * Mono finds it for DllImport("Inklude.dll") when stubs/ is on LD_LIBRARY_PATH.
 */
#include <fcntl.h>
#include <netdb.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

/* Strings arrive as UTF-16 (LPWStr); this turns them into UTF-8. */
static void to_utf8(const uint16_t *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; *s && n + 4 < cap; s++) {
        if (*s < 0x80) {
            out[n++] = (char)*s;
        } else if (*s < 0x800) {
            out[n++] = (char)(0xC0 | (*s >> 6));
            out[n++] = (char)(0x80 | (*s & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | (*s >> 12));
            out[n++] = (char)(0x80 | ((*s >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (*s & 0x3F));
        }
    }
    out[n] = 0;
}

/* ---------------- shared memory ---------------- */

/* Ahead of the data in every mapping: how many writes it has had. */
typedef struct { uint64_t writes; } shm_header;

typedef struct {
    shm_header *header;
    unsigned char *data;
    uint32_t size;
    uint64_t seen; /* writes this handle has read, or made itself */
} memory;

void *_inklude_createInstance(void)
{
    return calloc(1, sizeof(memory));
}

int _inklude_createMemory(memory *m, const uint16_t *name, uint32_t size)
{
    char path[1024] = "/";
    struct stat st;
    size_t total = sizeof(shm_header) + size;
    int fd;
    char *p;

    to_utf8(name, path + 1, sizeof(path) - 1);
    for (p = path + 1; *p; p++) if ('/' == *p) *p = '_';

    fd = shm_open(path, O_RDWR | O_CREAT, 0600);
    if (fd < 0) return 0;
    if (fstat(fd, &st) < 0 || ((size_t)st.st_size < total && ftruncate(fd, total) < 0)) {
        close(fd);
        return 0;
    }
    m->header = mmap(NULL, total, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    close(fd);
    if (MAP_FAILED == m->header) {
        m->header = NULL;
        return 0;
    }
    m->data = (unsigned char *)(m->header + 1);
    m->size = size;
    m->seen = __atomic_load_n(&m->header->writes, __ATOMIC_SEQ_CST);
    return 1;
}

static int in_bounds(memory *m, uint32_t size, uint32_t offset)
{
    return NULL != m->header && (uint64_t)offset + size <= m->size;
}

int _inklude_writeMemory(memory *m, const unsigned char *buffer, uint32_t size, uint32_t offset)
{
    uint64_t before;
    if (!in_bounds(m, size, offset)) return 0;
    memcpy(m->data + offset, buffer, size);
    before = __atomic_fetch_add(&m->header->writes, 1, __ATOMIC_SEQ_CST);
    /* A handle's own write does not count as new to it, unless others wrote before. */
    if (before == m->seen) m->seen = before + 1;
    return 1;
}

int _inklude_readMemory(memory *m, unsigned char *buffer, uint32_t size, uint32_t offset)
{
    if (!in_bounds(m, size, offset)) return 0;
    m->seen = __atomic_load_n(&m->header->writes, __ATOMIC_SEQ_CST);
    memcpy(buffer, m->data + offset, size);
    return 1;
}

int _isNewlyWritten(memory *m)
{
    return NULL != m->header && __atomic_load_n(&m->header->writes, __ATOMIC_SEQ_CST) != m->seen;
}

/* ---------------- TCP client ---------------- */

typedef struct {
    int listen_fd;  /* the receive port */
    int recv_fd;    /* the connection accepted on it */
    int send_fd;    /* the connection to the destination */
    char address[256];
    uint32_t port;
} tcp_client;

void *_inklude_tcp_client_create_instance(void)
{
    tcp_client *c = calloc(1, sizeof(tcp_client));
    c->listen_fd = c->recv_fd = c->send_fd = -1;
    return c;
}

void _inklude_tcp_client_initialize(tcp_client *c, uint32_t recv_port)
{
    struct sockaddr_in addr;
    int on = 1;

    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_ANY);
    addr.sin_port = htons((uint16_t)recv_port);

    c->listen_fd = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(c->listen_fd, SOL_SOCKET, SO_REUSEADDR, &on, sizeof(on));
    if (bind(c->listen_fd, (struct sockaddr *)&addr, sizeof(addr)) < 0 || listen(c->listen_fd, 8) < 0) {
        close(c->listen_fd);
        c->listen_fd = -1;
    }
}

void _inklude_tcp_client_set_distination(tcp_client *c, const uint16_t *address, uint32_t port)
{
    to_utf8(address, c->address, sizeof(c->address));
    c->port = port;
}

static int connect_destination(tcp_client *c)
{
    struct addrinfo hints, *res, *ai;
    char port[16];

    memset(&hints, 0, sizeof(hints));
    hints.ai_socktype = SOCK_STREAM;
    snprintf(port, sizeof(port), "%u", c->port);
    if (0 != getaddrinfo(c->address, port, &hints, &res)) return -1;
    for (ai = res; ai; ai = ai->ai_next) {
        int fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        if (fd >= 0 && 0 == connect(fd, ai->ai_addr, ai->ai_addrlen)) {
            freeaddrinfo(res);
            return fd;
        }
        if (fd >= 0) close(fd);
    }
    freeaddrinfo(res);
    return -1;
}

uint32_t _inklude_tcp_client_send(tcp_client *c, const unsigned char *buffer, uint32_t size)
{
    uint32_t sent = 0;

    if (c->send_fd < 0 && (c->send_fd = connect_destination(c)) < 0) return 0;
    while (sent < size) {
        ssize_t n = send(c->send_fd, buffer + sent, size - sent, MSG_NOSIGNAL);
        if (n <= 0) {
            close(c->send_fd);
            c->send_fd = -1;
            return 0;
        }
        sent += (uint32_t)n;
    }
    return sent;
}

uint32_t _inklude_tcp_client_receive(tcp_client *c, unsigned char *buffer, uint32_t size)
{
    ssize_t n;

    if (c->recv_fd < 0) {
        if (c->listen_fd < 0 || (c->recv_fd = accept(c->listen_fd, NULL, NULL)) < 0) return 0;
    }
    n = recv(c->recv_fd, buffer, size, 0);
    return n > 0 ? (uint32_t)n : 0;
}
