/* H.264 encoder and decoder over openh264 for VideoCodec.cs. Frames are NV12 (w*h*3/2);
   encoded packets are one Annex-B access unit each (IDR = key). Results are HRESULTs. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <wels/codec_api.h>

#include "codec_queue.h"

typedef struct {
  int encode, w, h, fps, quality, budget;
  ISVCEncoder *enc; ISVCDecoder *dec; SEncParamExt prm;
  uint8_t *i420; queue out;
} codec;

/* QP range and (without a budget) the target bit rate follow quality 1..100. */
static void apply_quality(codec *c) {
  int kbps = c->budget;
  if (!kbps) {
    double k = (double)c->w * c->h * c->fps * (0.02 + 0.002 * c->quality) / 1000.0;
    kbps = k < 200 ? 200 : k > 20000 ? 20000 : (int)k;
  }
  c->prm.iMaxQp = 51 - c->quality / 10;
  c->prm.iMinQp = 10 + (100 - c->quality) / 5;
  c->prm.iTargetBitrate = c->prm.sSpatialLayers[0].iSpatialBitrate = kbps * 1000;
  c->prm.iMaxBitrate = c->prm.sSpatialLayers[0].iMaxSpatialBitrate = kbps * 1000;
}

static void destroy(codec *c) {
  if (c->enc) { (*c->enc)->Uninitialize(c->enc); WelsDestroySVCEncoder(c->enc); }
  if (c->dec) { (*c->dec)->Uninitialize(c->dec); WelsDestroyDecoder(c->dec); }
  queue_clear(&c->out);
  free(c->i420); free(c);
}

static int take_frame(codec *c, uint8_t **pl, SBufferInfo *bi, int64_t pts, int key) {
  if (bi->iBufferStatus != 1) return 0;
  if (bi->UsrData.sSystemBuffer.iWidth != c->w || bi->UsrData.sSystemBuffer.iHeight != c->h) return E_FAIL;
  size_t ys = (size_t)c->w * c->h;
  item *f = queue_add(&c->out, ys * 3 / 2, pts, key);
  if (!f) return E_OUTOFMEMORY;
  int ystr = bi->UsrData.sSystemBuffer.iStride[0], cstr = bi->UsrData.sSystemBuffer.iStride[1];
  nv12_from_i420(f->data, c->w, c->h, pl[0], ystr, pl[1], cstr, pl[2], cstr);
  return 0;
}

API void *RuVideoCreateConfigured(int32_t encode, int32_t w, int32_t h, int32_t fps,
                                  int32_t quality, int32_t budget, int32_t *error) {
  *error = E_FAIL;
  if (w < 16 || h < 16 || (w & 1) || (h & 1) || fps < 1 || fps > 60 || quality < 1 || quality > 100
      || budget < 0 || budget > 5000) return NULL;
  codec *c = calloc(1, sizeof *c);
  if (!c) return NULL;
  c->encode = encode != 0; c->w = w; c->h = h; c->fps = fps; c->quality = quality; c->budget = budget;
  int quiet = WELS_LOG_ERROR;
  if (c->encode) {
    if (WelsCreateSVCEncoder(&c->enc) || !c->enc || !(c->i420 = malloc((size_t)w * h * 3 / 2))) { destroy(c); return NULL; }
    (*c->enc)->SetOption(c->enc, ENCODER_OPTION_TRACE_LEVEL, &quiet);
    SEncParamExt *p = &c->prm;
    (*c->enc)->GetDefaultParams(c->enc, p);
    p->iUsageType = SCREEN_CONTENT_REAL_TIME; p->iPicWidth = w; p->iPicHeight = h;
    /* openh264 holds the bit rate only by skipping frames (Output then has nothing). */
    p->fMaxFrameRate = (float)fps; p->iRCMode = RC_BITRATE_MODE; p->bEnableFrameSkip = true;
    p->iTemporalLayerNum = 1; p->iSpatialLayerNum = 1; p->uiIntraPeriod = (unsigned)fps * 10;
    p->eSpsPpsIdStrategy = CONSTANT_ID; p->iEntropyCodingModeFlag = 0; p->iMultipleThreadIdc = 1;
    p->sSpatialLayers[0].iVideoWidth = w; p->sSpatialLayers[0].iVideoHeight = h;
    p->sSpatialLayers[0].fFrameRate = (float)fps;
    p->sSpatialLayers[0].sSliceArgument.uiSliceMode = SM_SINGLE_SLICE;
    apply_quality(c);
    int fmt = videoFormatI420;
    if ((*c->enc)->InitializeExt(c->enc, p)
        || (*c->enc)->SetOption(c->enc, ENCODER_OPTION_DATAFORMAT, &fmt)) { destroy(c); return NULL; }
  } else {
    SDecodingParam dp; memset(&dp, 0, sizeof dp);
    dp.eEcActiveIdc = ERROR_CON_DISABLE; dp.sVideoProperty.eVideoBsType = VIDEO_BITSTREAM_AVC;
    if (WelsCreateDecoder(&c->dec) || !c->dec) { destroy(c); return NULL; }
    (*c->dec)->SetOption(c->dec, DECODER_OPTION_TRACE_LEVEL, &quiet);
    if ((*c->dec)->Initialize(c->dec, &dp)) { destroy(c); return NULL; }
  }
  *error = 0;
  return c;
}

API void *RuVideoCreate(int32_t encode, int32_t w, int32_t h, int32_t fps, int32_t *error) {
  return RuVideoCreateConfigured(encode, w, h, fps, 50, 0, error);
}

API int RuVideoInput(void *p, const uint8_t *data, int32_t len, int64_t pts) {
  codec *c = p;
  if (!c || !data || len < 1) return E_INVALIDARG;
  if (!c->encode) {
    int key = 0; /* an IDR slice (NAL type 5) marks a key frame */
    for (int32_t i = 0; i + 3 < len; i++)
      if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1 && (data[i + 3] & 31) == 5) { key = 1; break; }
    uint8_t *pl[3] = { 0 }; SBufferInfo bi; memset(&bi, 0, sizeof bi);
    if ((*c->dec)->DecodeFrameNoDelay(c->dec, data, len, pl, &bi) != dsErrorFree) return E_FAIL;
    return take_frame(c, pl, &bi, pts, key);
  }
  size_t ys = (size_t)c->w * c->h;
  if ((size_t)len != ys * 3 / 2) return E_INVALIDARG;
  uint8_t *u = c->i420 + ys, *v = u + ys / 4;
  memcpy(c->i420, data, ys);
  for (size_t i = 0; i < ys / 4; i++) { u[i] = data[ys + 2 * i]; v[i] = data[ys + 2 * i + 1]; }
  SSourcePicture pic; memset(&pic, 0, sizeof pic);
  pic.iColorFormat = videoFormatI420; pic.iPicWidth = c->w; pic.iPicHeight = c->h; pic.uiTimeStamp = pts;
  pic.iStride[0] = c->w; pic.iStride[1] = pic.iStride[2] = c->w / 2;
  pic.pData[0] = c->i420; pic.pData[1] = u; pic.pData[2] = v;
  SFrameBSInfo bs; memset(&bs, 0, sizeof bs);
  if ((*c->enc)->EncodeFrame(c->enc, &pic, &bs)) return E_FAIL;
  if (bs.eFrameType == videoFrameTypeSkip || bs.iFrameSizeInBytes <= 0) return 0;
  item *it = queue_add(&c->out, (size_t)bs.iFrameSizeInBytes, pts, bs.eFrameType == videoFrameTypeIDR);
  if (!it) return E_OUTOFMEMORY;
  size_t at = 0;
  for (int l = 0; l < bs.iLayerNum; l++) {
    size_t n = 0;
    for (int k = 0; k < bs.sLayerInfo[l].iNalCount; k++) n += bs.sLayerInfo[l].pNalLengthInByte[k];
    memcpy(it->data + at, bs.sLayerInfo[l].pBsBuf, n); at += n;
  }
  it->len = (int32_t)at;
  return 0;
}

API int RuVideoOutput(void *p, uint8_t *buf, int32_t capacity, int32_t *len, int64_t *pts, int32_t *flags) {
  codec *c = p;
  if (!c) { *len = 0; *pts = 0; *flags = 0; return E_INVALIDARG; }
  return queue_pop(&c->out, buf, capacity, len, pts, flags);
}

/* The encoder holds no frames (no B-frames); the decoder may still hold one. */
API int RuVideoDrain(void *p) {
  codec *c = p;
  if (!c) return E_INVALIDARG;
  if (c->encode) return 0;
  uint8_t *pl[3] = { 0 }; SBufferInfo bi; memset(&bi, 0, sizeof bi);
  if ((*c->dec)->FlushFrame(c->dec, pl, &bi) != dsErrorFree) return E_FAIL;
  return take_frame(c, pl, &bi, 0, 0);
}

API int RuVideoQuality(void *p, int32_t percent) {
  codec *c = p;
  if (!c || !c->encode || percent < 1 || percent > 100) return E_INVALIDARG;
  c->quality = percent;
  apply_quality(c);
  return (*c->enc)->SetOption(c->enc, ENCODER_OPTION_SVC_ENCODE_PARAM_EXT, &c->prm) ? E_FAIL : 0;
}

API int RuVideoDestroy(void *p) {
  if (!p) return E_INVALIDARG;
  destroy(p);
  return 0;
}
