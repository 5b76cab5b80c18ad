/*
 * Dravario.FLIM.Native: the native half of Dravario.FLIM, built by Dravario.FLIM.csproj with the
 * machine's C compiler.
 *
 * sort_*: bins n photons into an xBins by yBins grid and groups their T values by bin. Bin (bx, by)
 * sits at by * xBins + bx in counts and in the order of sortedT; photons outside the ranges are
 * left out, and within a bin the input order is kept.
 *
 * exp_tail_em_fit: per pixel, expectation-maximisation of the decay tail (from its highest channel
 * on) as a sum of exponentials plus a flat background.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

static int find_bin(double v, double min, double max, int bins)
{
    double b = floor((v - min) * bins / (max - min));
    return (b < 0 || b >= bins) ? -1 : (int)b;
}

#define SORT_2D(NAME, XY, TT)                                                                      \
    EXPORT intptr_t NAME(int32_t n, const XY *x, const XY *y, const TT *t, double xMin,           \
                         double xMax, int32_t xBins, double yMin, double yMax, int32_t yBins,       \
                         int32_t *counts, TT *sortedT)                                             \
    {                                                                                              \
        int32_t total = xBins * yBins;                                                             \
        int32_t *bin = malloc(sizeof(int32_t) * (n > 0 ? n : 1));                                  \
        int32_t *next = malloc(sizeof(int32_t) * (total > 0 ? total : 1));                         \
        memset(counts, 0, sizeof(int32_t) * total);                                                \
        for (int32_t i = 0; i < n; i++) {                                                          \
            int bx = find_bin((double)x[i], xMin, xMax, xBins);                                    \
            int by = find_bin((double)y[i], yMin, yMax, yBins);                                    \
            bin[i] = (bx < 0 || by < 0) ? -1 : by * xBins + bx;                                    \
            if (bin[i] >= 0) counts[bin[i]]++;                                                     \
        }                                                                                          \
        int32_t offset = 0;                                                                        \
        for (int32_t b = 0; b < total; b++) {                                                      \
            next[b] = offset;                                                                      \
            offset += counts[b];                                                                   \
        }                                                                                          \
        for (int32_t i = 0; i < n; i++)                                                            \
            if (bin[i] >= 0) sortedT[next[bin[i]]++] = t[i];                                       \
        free(bin);                                                                                 \
        free(next);                                                                                \
        return 0;                                                                                  \
    }

SORT_2D(sort_u16_u16, uint16_t, uint16_t)
SORT_2D(sort_u16_i32, uint16_t, int32_t)
SORT_2D(sort_u8_i32, uint8_t, int32_t)

/* Mean channel of an exponential with lifetime tau cut to channels 0..len-1. */
static double truncated_mean(double tau, int len)
{
    double q = exp(-1.0 / tau);
    double qn = pow(q, len);
    return q / (1 - q) - len * qn / (1 - qn);
}

/* The lifetime whose truncated mean is mean, by bisection on log(tau). */
static double lifetime_for_mean(double mean, int len)
{
    double lo = log(1e-3), hi = log(1e7);
    for (int i = 0; i < 100; i++) {
        double mid = 0.5 * (lo + hi);
        if (truncated_mean(exp(mid), len) < mean) lo = mid; else hi = mid;
    }
    return exp(0.5 * (lo + hi));
}

EXPORT void exp_tail_em_fit(int32_t components, int32_t channels, int32_t pixels, const int32_t *decay,
                            const double *x0, int32_t iterations, double *x1)
{
    double *f = malloc(sizeof(double) * components * channels);
    double *amp = malloc(sizeof(double) * components);
    double *tau = malloc(sizeof(double) * components);
    double *sumR = malloc(sizeof(double) * components);
    double *sumRT = malloc(sizeof(double) * components);

    for (int32_t p = 0; p < pixels; p++) {
        const int32_t *d = decay + (int64_t)p * channels;
        const double *xin = x0 + (int64_t)p * 2 * components;
        double *xout = x1 + (int64_t)p * 2 * components;

        int peak = 0;
        double photons = 0, startAmp = 0;
        for (int t = 0; t < channels; t++)
            if (d[t] > d[peak]) peak = t;
        for (int t = peak; t < channels; t++) photons += d[t];
        int len = channels - peak;
        for (int k = 0; k < components; k++) {
            amp[k] = xin[2 * k];
            tau[k] = xin[2 * k + 1] > 0 ? xin[2 * k + 1] : 1.0;
            startAmp += amp[k] > 0 ? amp[k] : 0;
        }
        if (photons <= 0) {
            for (int k = 0; k < components; k++) { xout[2 * k] = 0; xout[2 * k + 1] = tau[k]; }
            continue;
        }
        for (int k = 0; k < components; k++)
            amp[k] = startAmp > 0 ? fmax(amp[k], 0) * 0.99 * photons / startAmp : 0.99 * photons / components;
        double background = 0.01 * photons;

        for (int it = 0; it < iterations; it++) {
            for (int k = 0; k < components; k++) {
                double z = 0;
                for (int t = 0; t < len; t++) z += f[k * channels + t] = exp(-t / tau[k]);
                for (int t = 0; t < len; t++) f[k * channels + t] /= z;
                sumR[k] = sumRT[k] = 0;
            }
            double sumB = 0;
            for (int t = 0; t < len; t++) {
                double n = d[peak + t];
                if (n <= 0) continue;
                double total = background / len;
                for (int k = 0; k < components; k++) total += amp[k] * f[k * channels + t];
                if (total <= 0) continue;
                for (int k = 0; k < components; k++) {
                    double r = n * amp[k] * f[k * channels + t] / total;
                    sumR[k] += r;
                    sumRT[k] += r * t;
                }
                sumB += n * (background / len) / total;
            }
            background = sumB;
            for (int k = 0; k < components; k++) {
                amp[k] = sumR[k];
                if (sumR[k] > 0) tau[k] = lifetime_for_mean(sumRT[k] / sumR[k], len);
            }
        }
        for (int k = 0; k < components; k++) { xout[2 * k] = amp[k]; xout[2 * k + 1] = tau[k]; }
    }
    free(f); free(amp); free(tau); free(sumR); free(sumRT);
}
