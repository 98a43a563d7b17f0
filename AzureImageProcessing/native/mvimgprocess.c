/*
 * MVImgProcess.dll: the image processing functions that Invoke (src/Invoke.cs) imports and MVImage
 * calls. Buffers are rows of pixels, each row iStep bytes apart (rows may be padded). Pixel types,
 * as MVImage.GetPixelType names them: 1 8u C1, 2 16u C1, 3 8u C3 (BGR), 4 16u C3 (RGB),
 * 5 8u C3 (RGB). Multi-channel values are handled in memory order unless a function says otherwise.
 * Every function returns 0 on success and -1 on bad arguments.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define API __declspec(dllexport) int __stdcall
#else
#define API __attribute__((visibility("default"))) int
#endif

typedef uint8_t u8;
typedef uint16_t u16;

/* ---- pixel access ---- */

static int channels(int type) { return (type == 1 || type == 2) ? 1 : 3; }
static int depth(int type) { return (type == 2 || type == 4) ? 2 : 1; }
static int valid(int type) { return type >= 1 && type <= 5; }
static int maxval(int type) { return depth(type) == 2 ? 65535 : 255; }
static int pixbytes(int type) { return channels(type) * depth(type); }

/* offset of the red, green and blue samples within a pixel */
static int red_at(int type) { return type == 3 ? 2 : 0; }
static int blue_at(int type) { return type == 3 ? 0 : 2; }

static int get(const u8 *row, int type, int x, int c)
{
    int i = x * channels(type) + c;
    return depth(type) == 2 ? ((const u16 *)row)[i] : row[i];
}

static void put(u8 *row, int type, int x, int c, int v)
{
    int i = x * channels(type) + c, m = maxval(type);
    v = v < 0 ? 0 : (v > m ? m : v);
    if (depth(type) == 2)
        ((u16 *)row)[i] = (u16)v;
    else
        row[i] = (u8)v;
}

#define ROW(p, step, y) ((u8 *)(p) + (size_t)(y) * (size_t)(step))
#define CROW(p, step, y) ((const u8 *)(p) + (size_t)(y) * (size_t)(step))

static int clampi(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

static int bad(const void *p, int type, int w, int h)
{
    return p == NULL || !valid(type) || w <= 0 || h <= 0;
}

/* ---- basic ---- */

API MVC_BUF_Invert(const u8 *src, int type, int step, int w, int h, u8 *dst)
{
    if (bad(src, type, w, h) || dst == NULL)
        return -1;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            for (int c = 0; c < channels(type); c++)
                put(ROW(dst, step, y), type, x, c, maxval(type) - get(CROW(src, step, y), type, x, c));
    return 0;
}

static int extreme(const u8 *src, int type, int step, int w, int h, u16 *out, int want_max)
{
    if (bad(src, type, w, h) || out == NULL)
        return -1;
    int best = want_max ? 0 : maxval(type);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            for (int c = 0; c < channels(type); c++) {
                int v = get(CROW(src, step, y), type, x, c);
                if (want_max ? v > best : v < best)
                    best = v;
            }
    *out = (u16)best;
    return 0;
}

API MVC_BUF_Max(const u8 *src, int type, int step, int w, int h, u16 *max)
{
    return extreme(src, type, step, w, h, max, 1);
}

API MVC_BUF_Min(const u8 *src, int type, int step, int w, int h, u16 *min)
{
    return extreme(src, type, step, w, h, min, 0);
}

/* Mean and (population) standard deviation over every sample. */
API MVC_BUF_MeanStdDev(const u8 *src, int type, int step, int w, int h, double *mean, double *stddev)
{
    if (bad(src, type, w, h) || mean == NULL || stddev == NULL)
        return -1;
    double sum = 0, sum2 = 0, n = (double)w * h * channels(type);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            for (int c = 0; c < channels(type); c++) {
                double v = get(CROW(src, step, y), type, x, c);
                sum += v;
                sum2 += v * v;
            }
    *mean = sum / n;
    double var = sum2 / n - *mean * *mean;
    *stddev = var > 0 ? sqrt(var) : 0;
    return 0;
}

/* ---- channels ---- */

/* Each destination is an image of the source's type that keeps only its own colour channel. */
API MVC_BUF_RGBExtract(const u8 *src, int type, int srcStep, int w, int h, u8 *dstR, u8 *dstG, u8 *dstB, int dstStep)
{
    if (bad(src, type, w, h) || channels(type) != 3 || !dstR || !dstG || !dstB)
        return -1;
    u8 *dst[3];
    dst[red_at(type)] = dstR;
    dst[1] = dstG;
    dst[blue_at(type)] = dstB;
    for (int k = 0; k < 3; k++)
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                for (int c = 0; c < 3; c++)
                    put(ROW(dst[k], dstStep, y), type, x, c, c == k ? get(CROW(src, srcStep, y), type, x, k) : 0);
    return 0;
}

/* The channels in memory order go to single-channel images of the same depth. */
API MVC_BUF_RGBExtractSingleChannel(const u8 *src, int type, int srcStep, int w, int h, u8 *dst1, u8 *dst2, u8 *dst3, int dstStep)
{
    if (bad(src, type, w, h) || channels(type) != 3 || !dst1 || !dst2 || !dst3)
        return -1;
    u8 *dst[3] = { dst1, dst2, dst3 };
    int one = depth(type) == 2 ? 2 : 1;
    for (int k = 0; k < 3; k++)
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                put(ROW(dst[k], dstStep, y), one, x, 0, get(CROW(src, srcStep, y), type, x, k));
    return 0;
}

/* Single-channel R, G and B (type 1 or 2; a null one counts as 0) make BGR 8u or RGB 16u. */
API MVC_BUF_RGBCompose(const u8 *srcR, const u8 *srcG, const u8 *srcB, int type, int srcStep, int w, int h, u8 *dst, int dstStep)
{
    if ((type != 1 && type != 2) || w <= 0 || h <= 0 || dst == NULL || (!srcR && !srcG && !srcB))
        return -1;
    int out = type == 1 ? 3 : 4;
    const u8 *src[3];
    src[red_at(out)] = srcR;
    src[1] = srcG;
    src[blue_at(out)] = srcB;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            for (int c = 0; c < 3; c++)
                put(ROW(dst, dstStep, y), out, x, c, src[c] ? get(CROW(src[c], srcStep, y), type, x, 0) : 0);
    return 0;
}

/* ---- display scaling ---- */

/* Maps v from min..max to 0..255 with gamma (out = 255 * t^(1/gamma)), optionally inverted and
 * reduced to `levels` grey levels (2..255; other values keep all 256). */
static int scale8(int v, int max, int min, double gamma, int invert, int levels)
{
    double t = max > min ? (double)(v - min) / (double)(max - min) : (v >= max ? 1.0 : 0.0);
    t = t < 0 ? 0 : (t > 1 ? 1 : t);
    if (gamma > 0 && gamma != 1.0)
        t = pow(t, 1.0 / gamma);
    if (levels >= 2 && levels < 256)
        t = floor(t * (levels - 1) + 0.5) / (levels - 1);
    int o = (int)floor(t * 255.0 + 0.5);
    return invert ? 255 - o : o;
}

/* Scales to 8-bit RGB (R, G, B order). A single-channel source shows grey. With bSaturation, a pixel
 * whose saturation image (same type and size as the source) reaches iSaturationValue in any channel
 * is shown red. */
static int scale_rgb(const u8 *src, int type, int srcStep, int w, int h, int max, int min, double gamma,
                     u8 *dst, int dstStep, const u8 *sat, int satStep, int bSat, int satValue,
                     int levels, int invert)
{
    if (bad(src, type, w, h) || dst == NULL || (bSat && sat == NULL))
        return -1;
    for (int y = 0; y < h; y++) {
        const u8 *s = CROW(src, srcStep, y);
        u8 *d = ROW(dst, dstStep, y);
        for (int x = 0; x < w; x++) {
            int rgb[3];
            if (channels(type) == 1) {
                rgb[0] = rgb[1] = rgb[2] = scale8(get(s, type, x, 0), max, min, gamma, invert, levels);
            } else {
                rgb[0] = scale8(get(s, type, x, red_at(type)), max, min, gamma, invert, levels);
                rgb[1] = scale8(get(s, type, x, 1), max, min, gamma, invert, levels);
                rgb[2] = scale8(get(s, type, x, blue_at(type)), max, min, gamma, invert, levels);
            }
            if (bSat) {
                for (int c = 0; c < channels(type); c++)
                    if (get(CROW(sat, satStep, y), type, x, c) >= satValue) {
                        rgb[0] = 255;
                        rgb[1] = rgb[2] = 0;
                        break;
                    }
            }
            d[3 * x] = (u8)rgb[0];
            d[3 * x + 1] = (u8)rgb[1];
            d[3 * x + 2] = (u8)rgb[2];
        }
    }
    return 0;
}

API MVC_BUF_Scale(const u8 *src, int type, int srcStep, int w, int h, int iMax, int iMin, double gamma,
                  u8 *dst, int dstStep, const u8 *sat, int satStep, int bSat, int satValue, int colorGradation, int bInvert)
{
    return scale_rgb(src, type, srcStep, w, h, iMax, iMin, gamma, dst, dstStep, sat, satStep, bSat, satValue,
                     colorGradation, bInvert);
}

/* Scales one channel (type 1 or 2) to 8-bit grey. */
API MVC_BUF_ScaleSingleChannel(const u8 *src, int type, int srcStep, int w, int h, int iMax, int iMin, double gamma,
                               u8 *dst, int dstStep, int bInvert)
{
    if (bad(src, type, w, h) || channels(type) != 1 || dst == NULL)
        return -1;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            ROW(dst, dstStep, y)[x] = (u8)scale8(get(CROW(src, srcStep, y), type, x, 0), iMax, iMin, gamma, 0, 0);
    if (bInvert)
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                ROW(dst, dstStep, y)[x] = (u8)(255 - ROW(dst, dstStep, y)[x]);
    return 0;
}

/* Scales a 16-bit image (type 2 to grey, type 4 to RGB, both 8-bit); a pixel with any sample at or
 * above iMax is shown in iColor (0xRRGGBB; grey output takes the mean of its three parts). */
API MVC_BUF_SaturationScale(const u8 *src, int type, int srcStep, int w, int h, int iMax, int iMin, double gamma,
                            u8 *dst, int dstStep, int iColor)
{
    if (bad(src, type, w, h) || depth(type) != 2 || dst == NULL)
        return -1;
    int rgb[3] = { (iColor >> 16) & 255, (iColor >> 8) & 255, iColor & 255 };
    int n = channels(type), grey = (rgb[0] + rgb[1] + rgb[2]) / 3;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            int saturated = 0;
            for (int c = 0; c < n; c++)
                saturated |= get(CROW(src, srcStep, y), type, x, c) >= iMax;
            for (int c = 0; c < n; c++) {
                int v = get(CROW(src, srcStep, y), type, x, c);
                ROW(dst, dstStep, y)[x * n + c] =
                    (u8)(saturated ? (n == 1 ? grey : rgb[c]) : scale8(v, iMax, iMin, gamma, 0, 0));
            }
        }
    return 0;
}

/* Chooses the range that leaves 0.2% of the samples below it and 0.2% above, returns it through
 * iMaxValue/iMinValue and scales the image with it as MVC_BUF_Scale does (gamma 1). */
API MVC_BUF_AutoScale(const u8 *src, int type, int srcStep, int w, int h, u8 *dst, int dstStep,
                      int *iMaxValue, int *iMinValue, const u8 *sat, int satStep, int bSat, int satValue, int colorGradation)
{
    if (bad(src, type, w, h) || dst == NULL || !iMaxValue || !iMinValue)
        return -1;
    int bins = maxval(type) + 1, n = channels(type);
    int *hist = calloc((size_t)bins, sizeof(int));
    if (hist == NULL)
        return -1;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            for (int c = 0; c < n; c++)
                hist[get(CROW(src, srcStep, y), type, x, c)]++;
    double total = (double)w * h * n, tail = total * 0.002, t = 0;
    int lo = 0, hi = bins - 1;
    for (lo = 0; lo < bins - 1; lo++)
        if ((t += hist[lo]) > tail)
            break;
    for (t = 0, hi = bins - 1; hi > 0; hi--)
        if ((t += hist[hi]) > tail)
            break;
    free(hist);
    if (hi <= lo)
        hi = lo + 1;
    *iMinValue = lo;
    *iMaxValue = hi;
    return scale_rgb(src, type, srcStep, w, h, hi, lo, 1.0, dst, dstStep, sat, satStep, bSat, satValue, colorGradation, 0);
}

/* ---- pixels ---- */

API MVC_BUF_SetPixel(u8 *buf, int type, int step, int w, int h, int x, int y, const int *value)
{
    if (bad(buf, type, w, h) || value == NULL || x < 0 || y < 0 || x >= w || y >= h)
        return -1;
    for (int c = 0; c < channels(type); c++)
        put(ROW(buf, step, y), type, x, c, value[c]);
    return 0;
}

API MVC_BUF_GetPixel(const u8 *buf, int type, int step, int w, int h, int x, int y, int *value)
{
    if (bad(buf, type, w, h) || value == NULL || x < 0 || y < 0 || x >= w || y >= h)
        return -1;
    for (int c = 0; c < channels(type); c++)
        value[c] = get(CROW(buf, step, y), type, x, c);
    return 0;
}

/* ---- geometry ---- */

/* rect: x, y, width, height, which must lie inside the source. */
API MVC_BUF_Crop(const u8 *src, int type, int srcStep, u8 *dst, int dstStep, const int *rect)
{
    if (src == NULL || dst == NULL || rect == NULL || !valid(type) || rect[0] < 0 || rect[1] < 0 || rect[2] <= 0 || rect[3] <= 0)
        return -1;
    for (int y = 0; y < rect[3]; y++)
        memcpy(ROW(dst, dstStep, y), CROW(src, srcStep, rect[1] + y) + (size_t)rect[0] * pixbytes(type),
               (size_t)rect[2] * pixbytes(type));
    return 0;
}

/* iFlipMode 5 mirrors left to right, 6 top to bottom (MVImage.FlipHorizontal, FlipVertical). */
API MVC_BUF_Flip(const u8 *src, int type, int srcStep, int w, int h, u8 *dst, int dstStep, int mode)
{
    if (bad(src, type, w, h) || dst == NULL || (mode != 5 && mode != 6))
        return -1;
    int pb = pixbytes(type);
    for (int y = 0; y < h; y++) {
        const u8 *s = CROW(src, srcStep, mode == 6 ? h - 1 - y : y);
        u8 *d = ROW(dst, dstStep, y);
        if (mode == 6)
            memcpy(d, s, (size_t)w * pb);
        else
            for (int x = 0; x < w; x++)
                memcpy(d + (size_t)x * pb, s + (size_t)(w - 1 - x) * pb, (size_t)pb);
    }
    return 0;
}

/* Rotates counter-clockwise by dAngle degrees about the centre into a dstWidth x dstHeight image, as
 * MVImage.Rotate sizes it, nearest pixel; what falls outside the source is 0. cos and sin are made exact
 * at multiples of 90 degrees, so that half-pixel centres round one way and every pixel is kept. */
API MVC_BUF_Rotate(const u8 *src, int type, int srcStep, int w, int h, u8 *dst, int dw, int dh, int dstStep, double angle)
{
    if (bad(src, type, w, h) || dst == NULL || dw <= 0 || dh <= 0)
        return -1;
    double a = angle * 3.14159265358979323846 / 180.0, cs = cos(a), si = sin(a);
    if (fabs(cs - round(cs)) < 1e-9 && fabs(si - round(si)) < 1e-9) {
        cs = round(cs);
        si = round(si);
    }
    double scx = (w - 1) / 2.0, scy = (h - 1) / 2.0, dcx = (dw - 1) / 2.0, dcy = (dh - 1) / 2.0;
    for (int y = 0; y < dh; y++)
        for (int x = 0; x < dw; x++) {
            double dx = x - dcx, dy = y - dcy;
            int sx = (int)floor(scx + dx * cs - dy * si + 0.5);
            int sy = (int)floor(scy + dx * si + dy * cs + 0.5);
            int inside = sx >= 0 && sy >= 0 && sx < w && sy < h;
            for (int c = 0; c < channels(type); c++)
                put(ROW(dst, dstStep, y), type, x, c, inside ? get(CROW(src, srcStep, sy), type, sx, c) : 0);
        }
    return 0;
}

/* Resizes by xFactor and yFactor (destination round(w * xFactor) x round(h * yFactor)), bilinear. */
API MVC_BUF_Resize(const u8 *src, int type, int srcStep, int w, int h, u8 *dst, int dstStep, double xf, double yf)
{
    if (bad(src, type, w, h) || dst == NULL || xf <= 0 || yf <= 0)
        return -1;
    int dw = (int)floor(w * xf + 0.5), dh = (int)floor(h * yf + 0.5);
    for (int y = 0; y < dh; y++) {
        double fy = (y + 0.5) / yf - 0.5;
        fy = fy < 0 ? 0 : (fy > h - 1 ? h - 1 : fy);
        int y0 = (int)fy, y1 = y0 + 1 < h ? y0 + 1 : y0;
        double ty = fy - y0;
        for (int x = 0; x < dw; x++) {
            double fx = (x + 0.5) / xf - 0.5;
            fx = fx < 0 ? 0 : (fx > w - 1 ? w - 1 : fx);
            int x0 = (int)fx, x1 = x0 + 1 < w ? x0 + 1 : x0;
            double tx = fx - x0;
            for (int c = 0; c < channels(type); c++) {
                double top = get(CROW(src, srcStep, y0), type, x0, c) * (1 - tx) + get(CROW(src, srcStep, y0), type, x1, c) * tx;
                double bot = get(CROW(src, srcStep, y1), type, x0, c) * (1 - tx) + get(CROW(src, srcStep, y1), type, x1, c) * tx;
                put(ROW(dst, dstStep, y), type, x, c, (int)floor(top * (1 - ty) + bot * ty + 0.5));
            }
        }
    }
    return 0;
}

/* ---- 3x3 filters (edges replicated) ---- */

static int cmp_int(const void *a, const void *b) { return *(const int *)a - *(const int *)b; }

/* despeckle: only a pixel above or below all eight neighbours takes the median; else every pixel. */
static int filter3x3(const u8 *src, int type, int srcStep, int w, int h, u8 *dst, int dstStep, int despeckle)
{
    if (bad(src, type, w, h) || dst == NULL)
        return -1;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            for (int c = 0; c < channels(type); c++) {
                int v[9], n = 0, self = get(CROW(src, srcStep, y), type, x, c), above = 1, below = 1;
                for (int j = -1; j <= 1; j++)
                    for (int i = -1; i <= 1; i++) {
                        int s = get(CROW(src, srcStep, clampi(y + j, 0, h - 1)), type, clampi(x + i, 0, w - 1), c);
                        v[n++] = s;
                        if (i == 0 && j == 0)
                            continue;
                        above &= self > s;
                        below &= self < s;
                    }
                qsort(v, 9, sizeof(int), cmp_int);
                put(ROW(dst, dstStep, y), type, x, c, (!despeckle || above || below) ? v[4] : self);
            }
    return 0;
}

API MVC_BUF_Despeckle(const u8 *src, int type, int srcStep, int w, int h, u8 *dst, int dstStep)
{
    return filter3x3(src, type, srcStep, w, h, dst, dstStep, 1);
}

API MVC_BUF_MedianFilter(const u8 *src, int type, int srcStep, int w, int h, u8 *dst, int dstStep)
{
    return filter3x3(src, type, srcStep, w, h, dst, dstStep, 0);
}

/* ---- text, masks ---- */

/* 5x7 glyphs for ' ' to '_', one byte per column, bit 0 at the top; lower case prints as upper. */
static const u8 font5x7[64][5] = {
    {0x00,0x00,0x00,0x00,0x00}, {0x00,0x00,0x5F,0x00,0x00}, {0x00,0x07,0x00,0x07,0x00}, {0x14,0x7F,0x14,0x7F,0x14},
    {0x24,0x2A,0x7F,0x2A,0x12}, {0x23,0x13,0x08,0x64,0x62}, {0x36,0x49,0x55,0x22,0x50}, {0x00,0x05,0x03,0x00,0x00},
    {0x00,0x1C,0x22,0x41,0x00}, {0x00,0x41,0x22,0x1C,0x00}, {0x14,0x08,0x3E,0x08,0x14}, {0x08,0x08,0x3E,0x08,0x08},
    {0x00,0x50,0x30,0x00,0x00}, {0x08,0x08,0x08,0x08,0x08}, {0x00,0x60,0x60,0x00,0x00}, {0x20,0x10,0x08,0x04,0x02},
    {0x3E,0x51,0x49,0x45,0x3E}, {0x00,0x42,0x7F,0x40,0x00}, {0x42,0x61,0x51,0x49,0x46}, {0x21,0x41,0x45,0x4B,0x31},
    {0x18,0x14,0x12,0x7F,0x10}, {0x27,0x45,0x45,0x45,0x39}, {0x3C,0x4A,0x49,0x49,0x30}, {0x01,0x71,0x09,0x05,0x03},
    {0x36,0x49,0x49,0x49,0x36}, {0x06,0x49,0x49,0x29,0x1E}, {0x00,0x36,0x36,0x00,0x00}, {0x00,0x56,0x36,0x00,0x00},
    {0x08,0x14,0x22,0x41,0x00}, {0x14,0x14,0x14,0x14,0x14}, {0x00,0x41,0x22,0x14,0x08}, {0x02,0x01,0x51,0x09,0x06},
    {0x32,0x49,0x79,0x41,0x3E}, {0x7E,0x11,0x11,0x11,0x7E}, {0x7F,0x49,0x49,0x49,0x36}, {0x3E,0x41,0x41,0x41,0x22},
    {0x7F,0x41,0x41,0x22,0x1C}, {0x7F,0x49,0x49,0x49,0x41}, {0x7F,0x09,0x09,0x09,0x01}, {0x3E,0x41,0x49,0x49,0x7A},
    {0x7F,0x08,0x08,0x08,0x7F}, {0x00,0x41,0x7F,0x41,0x00}, {0x20,0x40,0x41,0x3F,0x01}, {0x7F,0x08,0x14,0x22,0x41},
    {0x7F,0x40,0x40,0x40,0x40}, {0x7F,0x02,0x0C,0x02,0x7F}, {0x7F,0x04,0x08,0x10,0x7F}, {0x3E,0x41,0x41,0x41,0x3E},
    {0x7F,0x09,0x09,0x09,0x06}, {0x3E,0x41,0x51,0x21,0x5E}, {0x7F,0x09,0x19,0x29,0x46}, {0x46,0x49,0x49,0x49,0x31},
    {0x01,0x01,0x7F,0x01,0x01}, {0x3F,0x40,0x40,0x40,0x3F}, {0x1F,0x20,0x40,0x20,0x1F}, {0x3F,0x40,0x38,0x40,0x3F},
    {0x63,0x14,0x08,0x14,0x63}, {0x07,0x08,0x70,0x08,0x07}, {0x61,0x51,0x49,0x45,0x43}, {0x00,0x7F,0x41,0x41,0x00},
    {0x02,0x04,0x08,0x10,0x20}, {0x00,0x41,0x41,0x7F,0x00}, {0x04,0x02,0x01,0x02,0x04}, {0x40,0x40,0x40,0x40,0x40},
};

static void copy_image(const u8 *src, int type, int step, int w, int h, u8 *dst)
{
    for (int y = 0; y < h; y++)
        memcpy(ROW(dst, step, y), CROW(src, step, y), (size_t)w * pixbytes(type));
}

static void paint(u8 *img, int type, int step, int w, int h, int x, int y)
{
    if (x >= 0 && y >= 0 && x < w && y < h)
        for (int c = 0; c < channels(type); c++)
            put(ROW(img, step, y), type, x, c, maxval(type));
}

/* Copies the source and writes the text (up to iTextLen characters, ending at a NUL) in white from
 * the top left of rect (x, y, width, height), clipped to that rect. */
API MVC_BUF_TextOverlay(const u8 *src, int type, int step, int w, int h, const char *text, int len, const int *rect, u8 *dst)
{
    if (bad(src, type, w, h) || dst == NULL || text == NULL || rect == NULL)
        return -1;
    copy_image(src, type, step, w, h, dst);
    for (int i = 0; i < len && text[i] != '\0'; i++) {
        int ch = (unsigned char)text[i];
        if (ch >= 'a' && ch <= 'z')
            ch -= 32;
        if (ch < 32 || ch > 95)
            ch = '?';
        for (int col = 0; col < 5; col++)
            for (int row = 0; row < 7; row++) {
                int px = rect[0] + i * 6 + col, py = rect[1] + row;
                if ((font5x7[ch - 32][col] >> row & 1) && px < rect[0] + rect[2] && py < rect[1] + rect[3])
                    paint(dst, type, step, w, h, px, py);
            }
    }
    return 0;
}

/* Where the 8-bit mask (same size as the image) is not 0, the image turns white, in place. */
API MVC_BUF_TextMask(u8 *src, int type, int step, int w, int h, const u8 *mask, int maskStep)
{
    if (bad(src, type, w, h) || mask == NULL)
        return -1;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            if (CROW(mask, maskStep, y)[x])
                paint(src, type, step, w, h, x, y);
    return 0;
}

/* Copies the source and lays the 8-bit mask on it at rect (x, y, width, height): where the mask is
 * not 0 the copy turns white. */
API MVC_BUF_Animation(const u8 *src, int type, int step, int w, int h, const u8 *mask, int maskStep, const int *rect, u8 *dst)
{
    if (bad(src, type, w, h) || mask == NULL || rect == NULL || dst == NULL)
        return -1;
    copy_image(src, type, step, w, h, dst);
    for (int y = 0; y < rect[3]; y++)
        for (int x = 0; x < rect[2]; x++)
            if (CROW(mask, maskStep, y)[x])
                paint(dst, type, step, w, h, rect[0] + x, rect[1] + y);
    return 0;
}

/* ---- arithmetic over 16u and 32f single-channel data ---- */

#define U16AT(p, step, y, x) (((const u16 *)CROW(p, step, y))[x])
#define F32AT(p, step, y, x) (((float *)ROW(p, step, y))[x])

/* dst = src2 + src1 / divisor */
API MVC_BUF_AddDivided16uTo32f(const u8 *src1, int srcStep, const float *src2, float *dst, int dstStep, int w, int h, int divisor)
{
    if (!src1 || !src2 || !dst || w <= 0 || h <= 0 || divisor == 0)
        return -1;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            F32AT(dst, dstStep, y, x) = F32AT(src2, dstStep, y, x) + (float)U16AT(src1, srcStep, y, x) / (float)divisor;
    return 0;
}

/* dst += src */
API MVC_BUF_Add16uTo32f(const u8 *src, int srcStep, float *dst, int dstStep, int w, int h)
{
    if (!src || !dst || w <= 0 || h <= 0)
        return -1;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            F32AT(dst, dstStep, y, x) += (float)U16AT(src, srcStep, y, x);
    return 0;
}

/* dst = src / divisor over w * h contiguous values */
API MVC_BUF_DivC_32f_C1R(const float *src, int divisor, float *dst, int w, int h)
{
    if (!src || !dst || w <= 0 || h <= 0 || divisor == 0)
        return -1;
    for (size_t i = 0; i < (size_t)w * h; i++)
        dst[i] = src[i] / (float)divisor;
    return 0;
}

/* Rounds each value to the nearest 16-bit integer, clamped to 0..65535. */
API MVC_BUF_Scale32fTo16u(const float *src, int srcStep, u8 *dst, int dstStep, int w, int h)
{
    if (!src || !dst || w <= 0 || h <= 0)
        return -1;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            double v = floor(F32AT(src, srcStep, y, x) + 0.5);
            ((u16 *)ROW(dst, dstStep, y))[x] = (u16)(v < 0 ? 0 : (v > 65535 ? 65535 : v));
        }
    return 0;
}

/* srcDst = srcDst - src, saturating at 0 */
API MVC_BUF_Sub16u(const u8 *src, u8 *srcDst, int srcStep, int dstStep, int w, int h)
{
    if (!src || !srcDst || w <= 0 || h <= 0)
        return -1;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            u16 *d = (u16 *)ROW(srcDst, dstStep, y) + x;
            int v = *d - U16AT(src, srcStep, y, x);
            *d = (u16)(v < 0 ? 0 : v);
        }
    return 0;
}

/* quotient src / opr (0 where opr is 0), scaled so that its largest value inside the image less an
 * `offset` margin on every side becomes upperLimit */
static int div_and_scale(const u8 *src, int srcStep, const u8 *opr, int oprStep, float *res, int dstStep,
                         int w, int h, int upper, int offset)
{
    if (!src || !opr || !res || w <= 0 || h <= 0 || offset < 0 || 2 * offset >= w || 2 * offset >= h)
        return -1;
    double top = 0;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            int o = U16AT(opr, oprStep, y, x);
            double q = o ? (double)U16AT(src, srcStep, y, x) / o : 0.0;
            F32AT(res, dstStep, y, x) = (float)q;
            if (q > top && x >= offset && y >= offset && x < w - offset && y < h - offset)
                top = q;
        }
    double k = top > 0 ? upper / top : 0;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            F32AT(res, dstStep, y, x) = (float)(F32AT(res, dstStep, y, x) * k);
    return 0;
}

API MVC_BUF_DivAndScale(const u8 *src, int srcStep, const u8 *opr, int oprStep, float *res, int dstStep, int w, int h, int upper)
{
    return div_and_scale(src, srcStep, opr, oprStep, res, dstStep, w, h, upper, 0);
}

API MVC_BUF_DivAndScaleWithROI(const u8 *src, int srcStep, const u8 *opr, int oprStep, float *res, int dstStep, int w, int h, int upper, int offset)
{
    return div_and_scale(src, srcStep, opr, oprStep, res, dstStep, w, h, upper, offset);
}

/* ---- histograms: bin k counts levels[k] <= v < levels[k + 1], nLevels - 1 bins ---- */

static void histogram_channel(const u8 *src, int step, int type, int c, int w, int h, int *hist, const int *levels, int nLevels)
{
    int bins = nLevels - 1;
    memset(hist, 0, sizeof(int) * (size_t)bins);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            int v = get(CROW(src, step, y), type, x, c), lo = 0, hi = bins;
            if (v < levels[0] || v >= levels[bins])
                continue;
            while (hi - lo > 1) { /* levels rise: find the last level <= v */
                int mid = (lo + hi) / 2;
                if (levels[mid] <= v) lo = mid; else hi = mid;
            }
            hist[lo]++;
        }
}

static void even_levels(int *levels, int nLevels, int lower, int upper)
{
    for (int k = 0; k < nLevels; k++)
        levels[k] = lower + (int)((int64_t)k * (upper - lower) / (nLevels - 1));
}

API MVC_BUF_HistogramEven_16u_C1R(const u8 *src, int step, int w, int h, int *hist, int *levels, int nLevels, int lower, int upper)
{
    if (!src || !hist || !levels || w <= 0 || h <= 0 || nLevels < 2 || upper <= lower)
        return -1;
    even_levels(levels, nLevels, lower, upper);
    histogram_channel(src, step, 2, 0, w, h, hist, levels, nLevels);
    return 0;
}

API MVC_BUF_HistogramEven(const u8 *src, int step, int type, int w, int h, int **hist, int **levels,
                          const int *nLevels, const int *lower, const int *upper)
{
    if (bad(src, type, w, h) || !hist || !levels || !nLevels || !lower || !upper)
        return -1;
    for (int c = 0; c < channels(type); c++)
        if (!hist[c] || !levels[c] || nLevels[c] < 2 || upper[c] <= lower[c])
            return -1;
    for (int c = 0; c < channels(type); c++) {
        even_levels(levels[c], nLevels[c], lower[c], upper[c]);
        histogram_channel(src, step, type, c, w, h, hist[c], levels[c], nLevels[c]);
    }
    return 0;
}

/* The levels are given by the caller, rising. */
API MVC_BUF_Histogram(const u8 *src, int step, int type, int w, int h, int **hist, int **levels, const int *nLevels)
{
    if (bad(src, type, w, h) || !hist || !levels || !nLevels)
        return -1;
    for (int c = 0; c < channels(type); c++)
        if (!hist[c] || !levels[c] || nLevels[c] < 2)
            return -1;
    for (int c = 0; c < channels(type); c++)
        histogram_channel(src, step, type, c, w, h, hist[c], levels[c], nLevels[c]);
    return 0;
}

/* ---- borders and depth ---- */

/* dst is (w + 2 * border) x (h + 2 * border): the source in the middle, the border either the
 * nearest edge pixel (replicate) or constVal. */
static int copy_border(const u8 *src, int type, int srcStep, int w, int h, u8 *dst, int dstStep, int border, int replicate, int constVal)
{
    if (bad(src, type, w, h) || dst == NULL || border < 0)
        return -1;
    for (int y = 0; y < h + 2 * border; y++)
        for (int x = 0; x < w + 2 * border; x++) {
            int sx = x - border, sy = y - border;
            int inside = sx >= 0 && sy >= 0 && sx < w && sy < h;
            for (int c = 0; c < channels(type); c++) {
                int v = (inside || replicate)
                    ? get(CROW(src, srcStep, clampi(sy, 0, h - 1)), type, clampi(sx, 0, w - 1), c)
                    : constVal;
                put(ROW(dst, dstStep, y), type, x, c, v);
            }
        }
    return 0;
}

API MVC_BUF_CopyReplicateBorder(const u8 *src, int type, int srcStep, int w, int h, u8 *dst, int dstStep, int border)
{
    return copy_border(src, type, srcStep, w, h, dst, dstStep, border, 1, 0);
}

API MVC_BUF_CopyConstBorder(const u8 *src, int type, int srcStep, int w, int h, u8 *dst, int dstStep, int border, int constVal)
{
    return copy_border(src, type, srcStep, w, h, dst, dstStep, border, 0, constVal);
}

/* Widens each 8-bit sample (type 1, 3 or 5) to 16 bits, keeping its value. */
API MVC_BUF_Convert8bppTo16bpp(const u8 *src, int type, int srcStep, int w, int h, u8 *dst, int dstStep)
{
    if (bad(src, type, w, h) || depth(type) != 1 || dst == NULL)
        return -1;
    int n = channels(type);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w * n; x++)
            ((u16 *)ROW(dst, dstStep, y))[x] = CROW(src, srcStep, y)[x];
    return 0;
}
