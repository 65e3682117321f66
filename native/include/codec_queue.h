/* Shared by the codec libraries: HRESULT codes, the queue that hands out one packet or frame per
   Output call, and the I420 to NV12 copy of decoded pictures. */
#pragma once
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)
#define E_OUTOFMEMORY ((int)0x8007000E)

typedef struct item { struct item *next; int32_t len, flags; int64_t pts; uint8_t data[]; } item;
typedef struct { item *head, *tail; } queue;

static item *queue_add(queue *q, size_t len, int64_t pts, int flags) {
  item *it = malloc(sizeof(item) + len);
  if (!it) return NULL;
  it->next = NULL; it->len = (int32_t)len; it->pts = pts; it->flags = flags;
  if (q->tail) q->tail->next = it; else q->head = it;
  q->tail = it;
  return it;
}

/* 0 with one item copied out, 1 when empty (S_FALSE); the outputs are always written. */
static int queue_pop(queue *q, uint8_t *buf, int32_t capacity, int32_t *len, int64_t *pts, int32_t *flags) {
  *len = 0; *pts = 0; *flags = 0;
  item *it = q->head;
  if (!it) return 1;
  if (it->len > capacity) return E_FAIL;
  memcpy(buf, it->data, it->len);
  *len = it->len; *pts = it->pts; *flags = it->flags;
  q->head = it->next;
  if (!q->head) q->tail = NULL;
  free(it);
  return 0;
}

static void queue_clear(queue *q) {
  while (q->head) { item *n = q->head->next; free(q->head); q->head = n; }
  q->tail = NULL;
}

/* Decoded I420 planes into one NV12 frame of w*h*3/2 bytes. */
static void nv12_from_i420(uint8_t *dst, int w, int h, const uint8_t *y, int ys, const uint8_t *u, int us, const uint8_t *v, int vs) {
  for (int r = 0; r < h; r++) memcpy(dst + (size_t)r * w, y + (size_t)r * ys, w);
  for (int r = 0; r < h / 2; r++) {
    const uint8_t *ur = u + (size_t)r * us, *vr = v + (size_t)r * vs;
    uint8_t *d = dst + (size_t)w * h + (size_t)r * w;
    for (int x = 0; x < w / 2; x++) { d[2 * x] = ur[x]; d[2 * x + 1] = vr[x]; }
  }
}
