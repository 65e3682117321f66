/* Wire protocol between libsoldelin-capture and the root capture service on a SOCK_SEQPACKET
 * Unix socket; one message per packet, host byte order.
 * Hello (client, 32 bytes): magic, version, operation = RCP_HELLO, 5 zero words. A wrong
 *   magic/version/size makes the service close without answering. Reply: one header.
 * Request (client, 68 bytes): a header (only magic, version, operation set) + int32 arg[6].
 * Reply: a header with operation echoed, error = the call's result code and the current scene
 *   (protected_, uid, generation, count = monitors, width/height = monitor 0 or the frame),
 *   bytes = payload size. Info carries count RcpDisplay records after the header; Frame
 *   (result 1) carries no inline payload but one memfd (SCM_RIGHTS) holding `bytes` of NV12. */
#ifndef SOLDELIN_CAPTURE_PROTOCOL_H
#define SOLDELIN_CAPTURE_PROTOCOL_H
#include <stdint.h>
/* RcpScene and RcpDisplay are ConsoleCapture.Scene (44 bytes) and ConsoleCapture.Display (76 bytes);
 * the C names differ from native.md's RuCaptureScene because that is also a function name. */

#define RCP_MAGIC 0x31504352u /* "RCP1" */
#define RCP_VERSION 1u
#define RCP_MAX_DISPLAYS 16

enum {
  RCP_HELLO = 1, RCP_SCENE = 2,
  RCP_POINTER = 3, RCP_KEY = 4, RCP_RELEASE = 5, RCP_PREPARE = 6, RCP_RESTART = 8, /* RuCaptureInput ops */
  RCP_INFO = 9, RCP_FRAME = 10, RCP_TEXTKEY = 11
};

typedef struct {
  uint32_t magic, version, operation; int32_t error;
  uint32_t count, width, height, bytes, protected_, uid, generation;
} RcpScene;

typedef struct {
  int32_t x, y; uint32_t width, height, primary;
  char name[32];
  int32_t logical_x, logical_y; uint32_t logical_width, logical_height, transform, layout_known;
} RcpDisplay;

/* args: Input a,b,c,allow | Frame display,w,h,allow,cursor | TextKey code,down,gen,uid,allow */
typedef struct { RcpScene header; int32_t arg[6]; } RcpRequest;

_Static_assert(sizeof(RcpScene) == 44, "scene layout");
_Static_assert(sizeof(RcpDisplay) == 76, "display layout");
_Static_assert(sizeof(RcpRequest) == 68, "request layout");
#endif
