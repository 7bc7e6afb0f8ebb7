/*
 * Produces seeded 2D Perlin noise from Unity's Mathf.PerlinNoise by shifting every sample by an
 * offset taken from the seed, and blends several noise layers into a weighted average. Init must
 * run first to set Seed and the two offsets; until then both offsets are zero. Callers pick one of
 * the static octave presets, each a fresh array on every read, and pass it to the params overload
 * of Get. That overload turns each octave's Width into a sample frequency through GetWidth.
 */
using System.Linq;
using UnityEngine;
#region

#endregion

public static class PerlinHelper
{
    /// <summary>
    /// One noise layer: Width is the feature size in input units and Multip is its integer weight
    /// in the blend.
    /// </summary>
    public class PerlinOctave
    {
        public PerlinOctave(int width, int multip)
        {
            Width = width;
            Multip = multip;
        }

        public int Width { get; set; }
        public int Multip { get; set; }
    }

    public static int Seed { get; set; }

    private static float perlinMapX;
    private static float perlinMapY;

    /// <summary>
    /// The low 16 bits of the seed become the X offset and the remaining high bits, shifted with
    /// sign, the Y offset, so different seeds sample different regions of the noise plane.
    /// </summary>
    public static void Init(int seed)
    {
        Seed = seed;
        perlinMapX = (ushort) Seed;
        perlinMapY = Seed >> 16;
    }

    public static float Get(float x, float y, float noise)
    {
        return Mathf.PerlinNoise(perlinMapX + x*noise, perlinMapY + y*noise);
    }

    /// <summary>
    /// Width acts as a wavelength: width 64 samples the plane at 1/64 per unit, so one noise
    /// feature spans about 64 units.
    /// </summary>
    public static float GetWidth(float x, float y, int width)
    {
        return Get(x, y, 1/(float) width);
    }

    /// <summary>
    /// Weighted average. With Octaves4 the weights 8, 4, 8 and 1 sum to 21, so the result stays
    /// within the range of a single sample. An empty array makes the divisor zero, which gives NaN.
    /// </summary>
    public static float Get(float x, float y, params PerlinOctave[] octaves)
    {
        float ret = 0;
        foreach (PerlinOctave o in octaves)
        {
            float scale = GetWidth(x, y, o.Width);
            scale *= o.Multip;
            ret += scale;
        }
        ret /= octaves.Sum(item => item.Multip);

        return ret;
    }

    public static PerlinOctave[] OctavesTest
    {
        get
        {
            return new PerlinOctave[]
            {
                new PerlinOctave(512, 1), 
            };
        }
    }

    public static PerlinOctave[] Octaves4
    {
        get
        {
            return new PerlinOctave[]
            {
                new PerlinOctave(64, 8), 
                new PerlinOctave(32, 4), 
                new PerlinOctave(16, 8), 
                new PerlinOctave(8, 1),
            };
        }
    }

    /// <summary>
    /// Widths and weights both halve at each step, so the 256-wide octave carries 128 of the 255
    /// total weight and the broad shape dominates.
    /// </summary>
    public static PerlinOctave[] OctavesHeightMap
    {
        get
        {
            return new[]
            {
                new PerlinOctave(256, 128),
                new PerlinOctave(128, 64),
                new PerlinOctave(64, 32),
                new PerlinOctave(32, 16),
                new PerlinOctave(16, 8),
                new PerlinOctave(8, 4),
                new PerlinOctave(4, 2),
                new PerlinOctave(2, 1),
            };
        }
    }

    public static PerlinOctave[] OctavesSplat
    {
        get
        {
            return new PerlinOctave[]
            {
                new PerlinOctave(128, 2), 
                new PerlinOctave(64, 1), 
                new PerlinOctave(16, 1)
            };
        }
    }


    public static PerlinOctave[] OctavesSplat2
    {
        get
        {
            return new PerlinOctave[]
            {
                new PerlinOctave(32, 2), 
                new PerlinOctave(16, 2), 
                new PerlinOctave(8, 2), 
                new PerlinOctave(4, 1)
            };
        }
    }

    public static PerlinOctave[] OctavesFoliage
    {
        get
        {
            return new PerlinOctave[]
            {
                new PerlinOctave(256, 1)
            };
        }
    }


    public static PerlinOctave[] FoliageColors2
    {
        get
        {
            return new PerlinOctave[]
            {
                new PerlinOctave(4, 1), 
                new PerlinOctave(8, 1)
            };
        }
    }

    public static PerlinOctave[] FoliageColors16
    {
        get
        {
            return new PerlinOctave[]
            {
                new PerlinOctave(16, 1),
                new PerlinOctave(8, 1)
            };
        }
    }

    public static PerlinOctave[] FoliageColors32
    {
        get
        {
            return new PerlinOctave[]
            {
                new PerlinOctave(32, 1),
                new PerlinOctave(16, 1)
            };
        }
    }
}
