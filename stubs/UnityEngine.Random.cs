// Stand-in for UnityEngine.Random (Unity engine): a seeded pseudo-random source with Unity's call shapes.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random source = new System.Random();

        public static void InitState(int seed) => source = new System.Random(seed);

        public static float value => (float)source.NextDouble();

        /// <summary>Float range: min inclusive, max inclusive (as Unity's).</summary>
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);

        /// <summary>Int range: min inclusive, max exclusive (as Unity's).</summary>
        public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
    }
}
