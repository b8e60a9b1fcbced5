/* Stand-in for remotymedia, the engine maker's media library: the app's video decoder behind the
 * C ABI NativeDecoder binds (rm_decoder_new, rm_decode, rm_decoder_free). It hands the work to
 * FFmpeg: libavcodec decodes one access unit at a time and libswscale turns the picture into BGRA. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libavcodec/avcodec.h>
#include <libswscale/swscale.h>

typedef struct {
    AVCodecContext *ctx;
    AVPacket *pkt;
    AVFrame *pic, *tmp;
    struct SwsContext *sws;
    int held; /* pic holds a picture the caller has not taken yet */
} Decoder;

void rm_decoder_free(void *p) {
    Decoder *d = p;
    if (!d) return;
    sws_freeContext(d->sws);
    av_frame_free(&d->pic);
    av_frame_free(&d->tmp);
    av_packet_free(&d->pkt);
    avcodec_free_context(&d->ctx);
    free(d);
}

/* codec: 1 H.264, 2 HEVC, 3 AV1. NULL with a message in err when no decoder opens. */
void *rm_decoder_new(int32_t codec, char *err, int32_t errlen) {
    enum AVCodecID id = codec == 1 ? AV_CODEC_ID_H264 : codec == 2 ? AV_CODEC_ID_HEVC : codec == 3 ? AV_CODEC_ID_AV1 : AV_CODEC_ID_NONE;
    const AVCodec *c = id == AV_CODEC_ID_NONE ? NULL : avcodec_find_decoder(id);
    if (!c) { snprintf(err, errlen, "codec %d isn't available", codec); return NULL; }
    Decoder *d = calloc(1, sizeof *d);
    if (!d || !(d->ctx = avcodec_alloc_context3(c)) || !(d->pkt = av_packet_alloc()) || !(d->pic = av_frame_alloc()) || !(d->tmp = av_frame_alloc())) {
        snprintf(err, errlen, "out of memory");
        rm_decoder_free(d);
        return NULL;
    }
    /* A picture for every access unit, without frame-thread delay. */
    d->ctx->thread_type = FF_THREAD_SLICE;
    d->ctx->flags |= AV_CODEC_FLAG_LOW_DELAY;
    int r = avcodec_open2(d->ctx, c, NULL);
    if (r < 0) {
        snprintf(err, errlen, "%s: ", c->name);
        size_t n = strlen(err);
        av_strerror(r, err + n, errlen - n);
        rm_decoder_free(d);
        return NULL;
    }
    return d;
}

/* 1 picture written, 0 needs more input, -1 with *w and *h set when the buffer is too small (the
 * picture is held for a call with data=NULL), other negatives on errors. */
int32_t rm_decode(void *p, const uint8_t *data, int32_t len, uint8_t *bgra, int32_t stride,
                  int32_t maxw, int32_t maxh, int32_t *w, int32_t *h) {
    Decoder *d = p;
    if (data) {
        av_frame_unref(d->pic);
        d->held = 0;
        d->pkt->data = (uint8_t *)data;
        d->pkt->size = len;
        int r = avcodec_send_packet(d->ctx, d->pkt);
        d->pkt->data = NULL;
        d->pkt->size = 0;
        if (r < 0) return -2;
        /* Keep the newest picture the access unit gave. */
        while ((r = avcodec_receive_frame(d->ctx, d->tmp)) == 0) {
            av_frame_unref(d->pic);
            av_frame_move_ref(d->pic, d->tmp);
            d->held = 1;
        }
        if (r != AVERROR(EAGAIN)) return -3;
    }
    if (!d->held) return 0;
    *w = d->pic->width;
    *h = d->pic->height;
    if (*w > maxw || *h > maxh) return -1;
    d->sws = sws_getCachedContext(d->sws, *w, *h, d->pic->format, *w, *h, AV_PIX_FMT_BGRA, SWS_BILINEAR, NULL, NULL, NULL);
    if (!d->sws) return -4;
    uint8_t *dst[4] = { bgra };
    int dstride[4] = { stride };
    sws_scale(d->sws, (const uint8_t *const *)d->pic->data, d->pic->linesize, 0, *h, dst, dstride);
    av_frame_unref(d->pic);
    d->held = 0;
    return 1;
}
