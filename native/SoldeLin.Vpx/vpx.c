/* VP8 (kind 12) / VP9 (kind 6) encoder and decoder over libvpx for VideoCodec.cs.
   Frames are NV12 (w*h*3/2); encoded packets are raw VP8/VP9 frames. Results are HRESULTs. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <vpx/vpx_encoder.h>
#include <vpx/vpx_decoder.h>
#include <vpx/vp8cx.h>
#include <vpx/vp8dx.h>

#include "codec_queue.h"

typedef struct {
  int vp9, encode, w, h, fps, quality, budget;
  vpx_codec_ctx_t ctx; vpx_codec_enc_cfg_t cfg;
  queue out; int64_t last_pts, next_pts;
} codec;

static int push(codec *c, const void *data, size_t len, int64_t pts, int flags) {
  item *it = queue_add(&c->out, len, pts, flags);
  if (!it) return E_OUTOFMEMORY;
  memcpy(it->data, data, len);
  return 0;
}

/* Quantizer range and (without a budget) the CBR target follow quality 1..100. */
static void apply_quality(codec *c) {
  c->cfg.rc_max_quantizer = 63 - c->quality * 3 / 10;
  c->cfg.rc_min_quantizer = 2 + (100 - c->quality) / 4;
  unsigned kbps = (unsigned)c->budget;
  if (!kbps) {
    double k = (double)c->w * c->h * c->fps * (0.02 + 0.002 * c->quality) / 1000.0;
    kbps = k < 200 ? 200 : k > 20000 ? 20000 : (unsigned)k;
  }
  c->cfg.rc_target_bitrate = kbps;
}

static int collect_packets(codec *c, int64_t pts) {
  vpx_codec_iter_t it = NULL; const vpx_codec_cx_pkt_t *p; int r = 0;
  while ((p = vpx_codec_get_cx_data(&c->ctx, &it)))
    if (p->kind == VPX_CODEC_CX_FRAME_PKT && !r)
      r = push(c, p->data.frame.buf, p->data.frame.sz, pts, (p->data.frame.flags & VPX_FRAME_IS_KEY) ? 1 : 0);
  return r;
}

static int collect_frames(codec *c, int flags) {
  vpx_codec_iter_t it = NULL; vpx_image_t *img;
  while ((img = vpx_codec_get_frame(&c->ctx, &it))) {
    if ((int)img->d_w != c->w || (int)img->d_h != c->h || img->fmt != VPX_IMG_FMT_I420) return E_FAIL;
    item *f = queue_add(&c->out, (size_t)c->w * c->h * 3 / 2, c->last_pts, flags);
    if (!f) return E_OUTOFMEMORY;
    nv12_from_i420(f->data, c->w, c->h, img->planes[0], img->stride[0], img->planes[1], img->stride[1], img->planes[2], img->stride[2]);
  }
  return 0;
}

API void *RuVpxCreateConfigured(int32_t kind, int32_t encode, int32_t w, int32_t h, int32_t fps,
                                int32_t quality, int32_t budget, int32_t *error) {
  *error = E_FAIL;
  if ((kind != 12 && kind != 6) || w < 16 || h < 16 || (w & 1) || (h & 1) || fps < 1 || fps > 60
      || quality < 1 || quality > 100 || budget < 0 || budget > 5000) return NULL;
  codec *c = calloc(1, sizeof *c);
  if (!c) return NULL;
  c->vp9 = kind == 6; c->encode = encode != 0; c->w = w; c->h = h; c->fps = fps;
  c->quality = quality; c->budget = budget; c->next_pts = 0;
  long cpus = sysconf(_SC_NPROCESSORS_ONLN);
  unsigned threads = cpus < 1 ? 1 : cpus > 4 ? 4 : (unsigned)cpus;
  if (c->encode) {
    vpx_codec_iface_t *cx = c->vp9 ? vpx_codec_vp9_cx() : vpx_codec_vp8_cx();
    if (vpx_codec_enc_config_default(cx, &c->cfg, 0)) { free(c); return NULL; }
    c->cfg.g_w = w; c->cfg.g_h = h; c->cfg.g_timebase.num = 1; c->cfg.g_timebase.den = 1000;
    c->cfg.g_threads = threads; c->cfg.g_lag_in_frames = 0; c->cfg.g_pass = VPX_RC_ONE_PASS;
    c->cfg.g_error_resilient = 0; c->cfg.rc_end_usage = VPX_CBR; c->cfg.rc_dropframe_thresh = 0;
    c->cfg.rc_buf_sz = 1000; c->cfg.rc_buf_initial_sz = 500; c->cfg.rc_buf_optimal_sz = 600;
    c->cfg.rc_undershoot_pct = 50; c->cfg.rc_overshoot_pct = 50;
    c->cfg.kf_mode = VPX_KF_AUTO; c->cfg.kf_min_dist = 0; c->cfg.kf_max_dist = (unsigned)fps * 10;
    apply_quality(c);
    if (vpx_codec_enc_init(&c->ctx, cx, &c->cfg, 0)) { free(c); return NULL; }
    if (c->vp9) {
      vpx_codec_control(&c->ctx, VP8E_SET_CPUUSED, 8);
      vpx_codec_control(&c->ctx, VP9E_SET_TUNE_CONTENT, VP9E_CONTENT_SCREEN);
      vpx_codec_control(&c->ctx, VP9E_SET_ROW_MT, 1);
      vpx_codec_control(&c->ctx, VP9E_SET_AQ_MODE, 3);
    } else {
      vpx_codec_control(&c->ctx, VP8E_SET_CPUUSED, 10);
      vpx_codec_control(&c->ctx, VP8E_SET_SCREEN_CONTENT_MODE, 1);
      vpx_codec_control(&c->ctx, VP8E_SET_NOISE_SENSITIVITY, 0);
    }
  } else {
    vpx_codec_dec_cfg_t dc = { threads, (unsigned)w, (unsigned)h };
    if (vpx_codec_dec_init(&c->ctx, c->vp9 ? vpx_codec_vp9_dx() : vpx_codec_vp8_dx(), &dc, 0)) { free(c); return NULL; }
  }
  *error = 0;
  return c;
}

API void *RuVpxCreate(int32_t kind, int32_t encode, int32_t w, int32_t h, int32_t fps, int32_t *error) {
  return RuVpxCreateConfigured(kind, encode, w, h, fps, 50, 0, error);
}

API int RuVpxInput(void *p, const uint8_t *data, int32_t len, int64_t pts) {
  codec *c = p;
  if (!c || !data || len < 1) return E_INVALIDARG;
  if (!c->encode) {
    vpx_codec_stream_info_t si; memset(&si, 0, sizeof si); si.sz = sizeof si;
    int key = (c->vp9 ? vpx_codec_peek_stream_info(vpx_codec_vp9_dx(), data, (unsigned)len, &si)
                      : vpx_codec_peek_stream_info(vpx_codec_vp8_dx(), data, (unsigned)len, &si)) == VPX_CODEC_OK && si.is_kf;
    c->last_pts = pts;
    if (vpx_codec_decode(&c->ctx, data, (unsigned)len, NULL, 0)) return E_FAIL;
    return collect_frames(c, key);
  }
  if (len != c->w * c->h * 3 / 2) return E_INVALIDARG;
  vpx_image_t img;
  if (!vpx_img_wrap(&img, VPX_IMG_FMT_NV12, c->w, c->h, 1, (uint8_t *)data)) return E_FAIL;
  /* libvpx needs strictly increasing timestamps; the caller's pts is reported back unchanged. */
  int64_t t = pts > c->next_pts ? pts : c->next_pts;
  unsigned long dur = 1000 / c->fps;
  c->next_pts = t + 1; c->last_pts = pts;
  if (vpx_codec_encode(&c->ctx, &img, t, dur, 0, VPX_DL_REALTIME)) return E_FAIL;
  return collect_packets(c, pts);
}

API int RuVpxOutput(void *p, uint8_t *buf, int32_t capacity, int32_t *len, int64_t *pts, int32_t *flags) {
  codec *c = p;
  if (!c) { *len = 0; *pts = 0; *flags = 0; return E_INVALIDARG; }
  return queue_pop(&c->out, buf, capacity, len, pts, flags);
}

API int RuVpxDrain(void *p) {
  codec *c = p;
  if (!c) return E_INVALIDARG;
  if (c->encode) {
    if (vpx_codec_encode(&c->ctx, NULL, 0, 0, 0, VPX_DL_REALTIME)) return E_FAIL;
    return collect_packets(c, c->last_pts);
  }
  if (vpx_codec_decode(&c->ctx, NULL, 0, NULL, 0)) return E_FAIL;
  return collect_frames(c, 0);
}

API int RuVpxQuality(void *p, int32_t percent) {
  codec *c = p;
  if (!c || !c->encode || percent < 1 || percent > 100) return E_INVALIDARG;
  c->quality = percent;
  apply_quality(c);
  return vpx_codec_enc_config_set(&c->ctx, &c->cfg) ? E_FAIL : 0;
}

API int RuVpxDestroy(void *p) {
  codec *c = p;
  if (!c) return E_INVALIDARG;
  vpx_codec_destroy(&c->ctx);
  queue_clear(&c->out);
  free(c);
  return 0;
}
