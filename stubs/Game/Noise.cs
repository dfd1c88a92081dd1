/*
 * Stand-in for the game's noise library (namespace Verse.Noise): seeded Perlin gradient noise in
 * three dimensions, summed over octaves.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Verse.Noise
{
    public enum QualityMode
    {
        Low,
        Medium,
        High
    }

    public class Perlin
    {
        private readonly double frequency, lacunarity, persistence;
        private readonly int octaves;
        private readonly int[] perm = new int[512];

        /// <summary>
        /// The quality argument is ignored and Fade is always the quintic curve; the game's Perlin
        /// uses that curve only for High, with a cubic curve for Medium and linear blending for
        /// Low.
        /// </summary>
        public Perlin(double frequency, double lacunarity, double persistence, int octaves, int seed, QualityMode quality)
        {
            this.frequency = frequency;
            this.lacunarity = lacunarity;
            this.persistence = persistence;
            this.octaves = octaves;
            int[] p = Enumerable.Range(0, 256).ToArray();
            var random = new System.Random(seed);
            for (int i = 255; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (p[i], p[j]) = (p[j], p[i]);
            }
            for (int i = 0; i < 512; i++) perm[i] = p[i & 255];
        }

        public double GetValue(Vector3 point)
        {
            double x = point.x * frequency, y = point.y * frequency, z = point.z * frequency, sum = 0, amplitude = 1;
            for (int o = 0; o < octaves; o++)
            {
                sum += amplitude * Gradient(x, y, z);
                x *= lacunarity;
                y *= lacunarity;
                z *= lacunarity;
                amplitude *= persistence;
            }
            return sum;
        }

        private double Gradient(double x, double y, double z)
        {
            int xi = (int)Math.Floor(x) & 255, yi = (int)Math.Floor(y) & 255, zi = (int)Math.Floor(z) & 255;
            x -= Math.Floor(x);
            y -= Math.Floor(y);
            z -= Math.Floor(z);
            double u = Fade(x), v = Fade(y), w = Fade(z);
            int a = perm[xi] + yi, aa = perm[a] + zi, ab = perm[a + 1] + zi;
            int b = perm[xi + 1] + yi, ba = perm[b] + zi, bb = perm[b + 1] + zi;
            return Lerp(w,
                Lerp(v, Lerp(u, Grad(perm[aa], x, y, z), Grad(perm[ba], x - 1, y, z)),
                        Lerp(u, Grad(perm[ab], x, y - 1, z), Grad(perm[bb], x - 1, y - 1, z))),
                Lerp(v, Lerp(u, Grad(perm[aa + 1], x, y, z - 1), Grad(perm[ba + 1], x - 1, y, z - 1)),
                        Lerp(u, Grad(perm[ab + 1], x, y - 1, z - 1), Grad(perm[bb + 1], x - 1, y - 1, z - 1))));
        }

        private static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);

        private static double Lerp(double t, double a, double b) => a + t * (b - a);

        /// <summary>The dot product with one of twelve edge directions of a cube.</summary>
        private static double Grad(int hash, double x, double y, double z)
        {
            int h = hash & 15;
            double u = h < 8 ? x : y, v = h < 4 ? y : h == 12 || h == 14 ? x : z;
            return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
        }
    }
}
