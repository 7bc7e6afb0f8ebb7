/*
 * Holds one public static float, BoundsSizeEpsilon, set to 0.1 and writable at runtime.
 */
namespace Assets.Scripts.Models
{
    public static class Constant
    {
        public static float BoundsSizeEpsilon = 0.1f;
    }
}
