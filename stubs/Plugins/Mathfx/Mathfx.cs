// Stand-in for Mathfx, the Unify community wiki interpolation helper (global namespace).
using UnityEngine;

public static class Mathfx
{
    // Eases in: follows a quarter cosine from start to end.
    public static float Coserp(float start, float end, float value)
    {
        return Mathf.Lerp(start, end, 1.0f - Mathf.Cos(value * Mathf.PI * 0.5f));
    }
}
