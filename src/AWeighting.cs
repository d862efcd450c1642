/*
 * Applies A-weighting to one stream of samples. It does this with a cascade of six first-order
 * sections, built once from the sample rate. The constructor turns each corner frequency into
 * digital coefficients with a prewarped bilinear transform. It then scales the whole chain so a 1
 * kHz tone comes out at unity gain. Process runs one sample through all six sections in order.
 * Each instance keeps its own history, so each channel needs its own instance.
 */
using System;

namespace LanleNia {
    // Filtre de pondération A, en cascade, appliqué à chaque voie du flux
    // capturé.
    internal class AWeighting {
        private readonly double[] b0 = new double[6];
        private readonly double[] b1 = new double[6];
        private readonly double[] a1 = new double[6];
        private readonly double[] x1 = new double[6];
        private readonly double[] y1 = new double[6];
        private readonly double gain;

        public AWeighting(int fs) {
            double[] f0 = { 20.598997, 20.598997, 107.65265, 737.86223, 12194.217, 12194.217 };
            bool[] zero = { true, true, true, true, false, false };
            double c = 2.0 * fs;
            for (int k = 0; k < 6; k++) {
                // Corners are clamped to 0.45·fs so tan() stays finite below Nyquist when the
                // sample rate is low.
                double f = Math.Min(f0[k], fs * 0.45);
                double wa = c * Math.Tan(Math.PI * f / fs);
                double den = c + wa;
                // Flagged stages are high-pass, with a zero at DC (b1 = -b0). The others are
                // low-pass, with a zero at Nyquist.
                if (zero[k]) { b0[k] = c / den; b1[k] = -c / den; }
                else { b0[k] = wa / den; b1[k] = wa / den; }
                a1[k] = (wa - c) / den;
            }

            // Normalisation à 1 kHz
            double w = 2.0 * Math.PI * 1000.0 / fs;
            double cw = Math.Cos(w), sw = Math.Sin(w);
            double mag = 1.0;
            for (int k = 0; k < 6; k++) {
                // Each stage's response at e^{jw} is (b0 + b1·e^{-jw}) / (1 + a1·e^{-jw}), split
                // here into real and imaginary parts.
                double nr = b0[k] + b1[k] * cw, ni = -b1[k] * sw;
                double dr = 1.0 + a1[k] * cw, di = -a1[k] * sw;
                mag *= Math.Sqrt(nr * nr + ni * ni) / Math.Sqrt(dr * dr + di * di);
            }
            gain = 1.0 / mag;
        }

        public double Process(double x) {
            for (int k = 0; k < 6; k++) {
                // x1 and y1 hold each stage's previous input and output, which carry the filter
                // across calls.
                double y = b0[k] * x + b1[k] * x1[k] - a1[k] * y1[k];
                x1[k] = x; y1[k] = y; x = y;
            }
            return x * gain;
        }
    }
}
