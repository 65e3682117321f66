/* libsoldelin-capture: client of the root console-capture service (protocol: capture_protocol.h). */
#define _GNU_SOURCE
#include "capture_protocol.h"
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <sys/un.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))

typedef struct { int fd; pthread_mutex_t lock; } Handle;

static __thread char failure[256];

static void fail(const char *format, ...)
{
  va_list list; va_start(list, format);
  vsnprintf(failure, sizeof failure, format, list);
  va_end(list);
}

/* What C# reads on any failure: "not ready", never an open desktop. */
static void not_ready(RcpScene *scene)
{
  if (scene) { memset(scene, 0, sizeof *scene); scene->protected_ = 1; scene->generation = 4; }
}

static int valid_reply(const RcpScene *reply, uint32_t operation)
{
  return reply->magic == RCP_MAGIC && reply->version == RCP_VERSION && reply->operation == operation;
}

API const char *RuCaptureFailure(void) { return failure; }

API void *RuCaptureOpen(const char *path)
{
  struct sockaddr_un address = { .sun_family = AF_UNIX };
  if (!path || strlen(path) >= sizeof address.sun_path) { fail("invalid socket path"); return NULL; }
  strcpy(address.sun_path, path);
  int fd = socket(AF_UNIX, SOCK_SEQPACKET | SOCK_CLOEXEC, 0);
  if (fd < 0) { fail("socket: %s", strerror(errno)); return NULL; }
  struct timeval timeout = { .tv_sec = 10 };
  setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof timeout);
  setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &timeout, sizeof timeout);
  if (connect(fd, (struct sockaddr *)&address, sizeof address) != 0) {
    fail("connect %s: %s", path, strerror(errno)); close(fd); return NULL;
  }
  struct ucred peer; socklen_t length = sizeof peer;
  if (getsockopt(fd, SOL_SOCKET, SO_PEERCRED, &peer, &length) != 0 || length != sizeof peer || peer.uid != 0) {
    fail("capture service is not privileged"); close(fd); return NULL;
  }
  uint32_t hello[8] = { RCP_MAGIC, RCP_VERSION, RCP_HELLO };
  RcpScene reply;
  if (send(fd, hello, sizeof hello, MSG_NOSIGNAL) != sizeof hello ||
      recv(fd, &reply, sizeof reply, 0) != sizeof reply || !valid_reply(&reply, RCP_HELLO) || reply.error != 1) {
    fail("capture service refused the hello"); close(fd); return NULL;
  }
  Handle *handle = calloc(1, sizeof *handle);
  if (!handle) { close(fd); fail("out of memory"); return NULL; }
  handle->fd = fd;
  pthread_mutex_init(&handle->lock, NULL);
  return handle;
}

API void RuCaptureClose(void *h)
{
  Handle *handle = h;
  if (!handle) return;
  if (handle->fd >= 0) close(handle->fd);
  pthread_mutex_destroy(&handle->lock);
  free(handle);
}

/* One request/reply. Returns the service's result code (reply.error) or 0 on a transport
 * failure, after which the handle stays dead. Inline payload goes to payload (at most
 * capacity bytes); a passed descriptor goes to *passed (else -1). */
static int call(Handle *handle, uint32_t operation, const int32_t arg[6], RcpScene *scene,
                void *payload, size_t capacity, int *passed)
{
  RcpRequest request = { .header = { .magic = RCP_MAGIC, .version = RCP_VERSION, .operation = operation } };
  memcpy(request.arg, arg, sizeof request.arg);
  unsigned char buffer[sizeof(RcpScene) + RCP_MAX_DISPLAYS * sizeof(RcpDisplay)];
  union { struct cmsghdr align; char data[CMSG_SPACE(sizeof(int))]; } control;
  struct iovec vector = { buffer, sizeof buffer };
  struct msghdr message = { .msg_iov = &vector, .msg_iovlen = 1, .msg_control = control.data, .msg_controllen = sizeof control.data };
  if (passed) *passed = -1;
  if (!handle) { fail("no connection"); not_ready(scene); return 0; }
  pthread_mutex_lock(&handle->lock);
  ssize_t got = -1;
  if (handle->fd >= 0 && send(handle->fd, &request, sizeof request, MSG_NOSIGNAL) == sizeof request)
    got = recvmsg(handle->fd, &message, MSG_CMSG_CLOEXEC);
  int fd = -1;
  for (struct cmsghdr *c = CMSG_FIRSTHDR(&message); got >= 0 && c; c = CMSG_NXTHDR(&message, c))
    if (c->cmsg_level == SOL_SOCKET && c->cmsg_type == SCM_RIGHTS) {
      int count = (int)((c->cmsg_len - CMSG_LEN(0)) / sizeof(int));
      for (int i = 0; i < count; i++) {
        int value; memcpy(&value, CMSG_DATA(c) + i * sizeof(int), sizeof value);
        if (fd < 0 && passed) fd = value; else close(value);
      }
    }
  RcpScene reply;
  if (got >= (ssize_t)sizeof reply) memcpy(&reply, buffer, sizeof reply);
  int bad = got < (ssize_t)sizeof reply || (message.msg_flags & (MSG_TRUNC | MSG_CTRUNC)) || !valid_reply(&reply, operation);
  if (!bad) bad = fd >= 0 ? got != (ssize_t)sizeof reply : reply.bytes != (size_t)got - sizeof reply || reply.bytes > capacity;
  if (bad) {
    if (got < 0) fail("capture service connection lost: %s", strerror(errno));
    else fail("invalid reply from capture service");
    if (handle->fd >= 0) { close(handle->fd); handle->fd = -1; }
    pthread_mutex_unlock(&handle->lock);
    if (fd >= 0) close(fd);
    not_ready(scene);
    return 0;
  }
  pthread_mutex_unlock(&handle->lock);
  if (fd < 0 && payload && reply.bytes) memcpy(payload, buffer + sizeof reply, reply.bytes);
  if (passed) *passed = fd;
  if (scene) *scene = reply;
  if (reply.error != 1) fail("capture service result %d for operation %u", reply.error, operation);
  return reply.error;
}

API int RuCaptureScene(void *h, RcpScene *scene)
{
  const int32_t arg[6] = { 0 };
  return call(h, RCP_SCENE, arg, scene, NULL, 0, NULL);
}

API int RuCaptureInfoV2(void *h, RcpDisplay *out, int32_t capacity, RcpScene *scene)
{
  RcpDisplay displays[RCP_MAX_DISPLAYS];
  const int32_t arg[6] = { 0 };
  int result = call(h, RCP_INFO, arg, scene, displays, sizeof displays, NULL);
  if (result != 1) return result;
  if (scene->bytes != scene->count * sizeof(RcpDisplay) || capacity < 0) {
    fail("invalid display list"); not_ready(scene); return 0;
  }
  for (uint32_t i = 0; i < scene->count && i < (uint32_t)capacity; i++) out[i] = displays[i];
  return 1;
}

API int RuCaptureFrameV2(void *h, int32_t display, uint8_t *nv12, int32_t length, int32_t width, int32_t height,
                         int32_t allow_protected, int32_t include_cursor, RcpScene *scene)
{
  if (!nv12 || width <= 0 || height <= 0 || (width | height) & 1 || (int64_t)width * height * 3 / 2 > length) {
    fail("frame buffer does not fit %dx%d", width, height); not_ready(scene); return 0;
  }
  const int32_t arg[6] = { display, width, height, allow_protected, include_cursor };
  int fd, result = call(h, RCP_FRAME, arg, scene, NULL, 0, &fd);
  if (result != 1) { if (fd >= 0) close(fd); return result; }
  size_t size = (size_t)width * height * 3 / 2, done = 0;
  struct stat status;
  if (fd < 0 || scene->bytes != size || fstat(fd, &status) != 0 || (size_t)status.st_size < size) {
    if (fd >= 0) close(fd);
    fail("frame missing or of wrong size"); not_ready(scene); return 0;
  }
  while (done < size) {
    ssize_t n = pread(fd, nv12 + done, size - done, (off_t)done);
    if (n <= 0) { close(fd); fail("frame read failed"); not_ready(scene); return 0; }
    done += (size_t)n;
  }
  close(fd);
  return 1;
}

API int RuCaptureInput(void *h, int32_t op, int32_t a, int32_t b, int32_t c, int32_t allow_protected, RcpScene *scene)
{
  if (op != RCP_POINTER && op != RCP_KEY && op != RCP_RELEASE && op != RCP_PREPARE && op != RCP_RESTART) {
    fail("unknown input operation %d", op); not_ready(scene); return 0;
  }
  const int32_t arg[6] = { a, b, c, allow_protected };
  return call(h, (uint32_t)op, arg, scene, NULL, 0, NULL);
}

API int RuCaptureTextKey(void *h, int32_t evdev, int32_t down, int32_t expected_generation, uint32_t expected_uid,
                         int32_t allow_protected, RcpScene *scene)
{
  const int32_t arg[6] = { evdev, down, expected_generation, (int32_t)expected_uid, allow_protected };
  return call(h, RCP_TEXTKEY, arg, scene, NULL, 0, NULL);
}
