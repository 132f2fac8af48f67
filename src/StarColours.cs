/*
 * Maps creature prefab names to per-star colour offsets, returning one hue, saturation and
 * brightness offset for a creature of three stars or more. The static constructor fills a single
 * lookup table through Add, which registers the same array under every space-separated name it is
 * given. TryGet reads that table by exact name, picks an entry by star count and wraps round when
 * the count runs past the end of the array.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MellaTor {
    /// Hue, saturation and brightness offsets for creatures of three stars and up, per prefab.
    internal static class StarColours {
        /// <summary>
        /// Returns false with a zero vector for fewer than three stars or an unlisted prefab, and
        /// otherwise true with the chosen offset. The lookup is exact and case-sensitive under the
        /// default string comparer. prefab must not be null, since Dictionary.TryGetValue throws
        /// for a null key.
        /// </summary>
        internal static bool TryGet(string prefab, int stars, out Vector3 look) {
            look = Vector3.zero;
            // The star check runs first, so the index below is never negative and the table is not
            // consulted for lower ranks.
            if (stars < 3 || !Looks.TryGetValue(prefab, out Vector3[] native)) return false;
            // The index is (stars - 3) modulo the array length. Every array here holds eight
            // entries, so 3 stars picks index 0, 10 picks index 7 and 11 wraps back to index 0.
            // Vector3 is a struct, so the caller gets its own copy and cannot change the shared
            // table through it.
            look = native[(stars - 3) % native.Length]; return true;
        }

        // Per creature, one look per star count from three stars up, cycling past the last.
        private static readonly Dictionary<string, Vector3[]> Looks = new Dictionary<string, Vector3[]>();

        /// <summary>
        /// Static field initializers run before this constructor body, so Looks already exists when
        /// Add is called. Each line registers eight looks, for three through ten stars, each
        /// written as C(hue, saturation, brightness).
        /// </summary>
        static StarColours() {
            // Boar and Boar_spiritcaller receive the same array instance, so both always show
            // identical looks at every star count.
            Add("Boar Boar_spiritcaller", new[] { C(-0.017f, 0.100f, 0.062f), C(0.050f, -0.300f, 0.110f), C(-0.442f, -0.250f, -0.069f), C(0.253f, 0.150f, -0.034f), C(-0.489f, -0.050f, 0.014f), C(-0.303f, 0.150f, -0.034f), C(-0.061f, 0.100f, 0.062f), C(0.078f, 0.100f, 0.062f) });
            Add("Deer_White", new[] { C( 0.042f, 0.150f, 0.070f), C(-0.131f, 0.400f, 0.040f), C( 0.342f, 0.150f, 0.070f), C(-0.497f, 0.600f, -0.100f), C(-0.311f, 0.400f, 0.040f), C( 0.453f, 0.150f, 0.070f), C(-0.131f, 0.600f, -0.100f), C( 0.069f, 0.550f, 0.070f) });
            // Deer and Deer_White are separate keys with their own arrays; matching is by whole
            // name, so neither falls back to the other.
            Add("Deer", new[] { C( 0.025f, 0.030f, 0.045f), C(-0.114f, -0.200f, 0.045f), C( 0.358f, 0.080f, -0.034f), C(-0.481f, -0.120f, 0.014f), C(-0.294f, -0.200f, -0.069f), C( 0.469f, -0.200f, 0.045f), C(-0.053f, 0.080f, -0.034f), C( 0.086f, 0.030f, 0.045f) });
            Add("Neck", new[] { C(-0.053f, 0.180f, 0.092f), C( 0.217f, 0.030f, 0.021f), C( 0.356f, 0.230f, -0.051f), C(-0.186f, 0.180f, 0.092f), C( 0.494f, -0.220f, 0.164f), C(-0.264f, -0.170f, -0.102f), C(-0.394f, 0.180f, 0.092f), C(-0.125f, 0.180f, 0.092f) });
            Add("Greyling", new[] { C( 0.231f, 0.060f, -0.023f), C( 0.028f, 0.010f, 0.041f), C( 0.489f, -0.390f, 0.073f), C(-0.039f, -0.340f, -0.040f), C(-0.325f, -0.140f, 0.009f), C(-0.083f, 0.010f, 0.041f), C( 0.397f, -0.390f, 0.073f), C(-0.214f, 0.060f, -0.023f) });
            // Plain Greydwarf has its own array, separate from Greydwarf_Elite, Greydwarf_Shaman
            // and the frozen group; a shared name prefix carries no looks across.
            Add("Greydwarf", new[] { C( 0.128f, 0.010f, 0.041f), C(-0.039f, 0.060f, -0.023f), C(-0.464f, -0.390f, 0.073f), C(-0.214f, -0.140f, 0.009f), C( 0.328f, -0.340f, -0.040f), C(-0.006f, 0.010f, 0.041f), C(-0.325f, 0.060f, -0.023f), C(-0.083f, 0.010f, 0.041f) });
            Add("Greydwarf_Elite", new[] { C( 0.328f, 0.060f, -0.023f), C(-0.039f, 0.010f, 0.041f), C( 0.489f, -0.340f, -0.040f), C( 0.028f, -0.390f, 0.073f), C(-0.214f, 0.060f, -0.023f), C( 0.397f, -0.140f, 0.009f), C(-0.083f, 0.010f, 0.041f), C(-0.325f, -0.340f, -0.040f) });
            Add("Greydwarf_Shaman", new[] { C( 0.436f, 0.110f, 0.100f), C(-0.008f, 0.160f, -0.056f), C(-0.217f, -0.040f, 0.022f), C( 0.125f, -0.290f, 0.178f), C(-0.467f, -0.240f, -0.111f), C(-0.086f, 0.110f, 0.100f), C(-0.328f, 0.160f, -0.056f), C( 0.053f, 0.110f, 0.100f) });
            // These three frozen variants share this array, apart from the plain Greydwarf and
            // Greydwarf_Shaman arrays registered above.
            Add("Greydwarf_Frozen Greydwarf_Shaman_Frozen Frysling", new[] { C( 0.022f, 0.500f, 0.129f), C( 0.208f, 0.100f, 0.230f), C(-0.069f, 0.550f, -0.072f), C( 0.389f, 0.350f, 0.029f), C( 0.069f, 0.150f, -0.082f), C(-0.139f, 0.500f, 0.129f), C(-0.439f, 0.100f, 0.230f), C( 0.450f, 0.550f, -0.072f) });
            Add("Troll Troll_sleeping", new[] { C(-0.253f, 0.220f, -0.058f), C( 0.192f, 0.020f, 0.023f), C(-0.086f, 0.170f, 0.104f), C(-0.456f, -0.230f, 0.185f), C( 0.433f, -0.180f, -0.112f), C(-0.489f, 0.170f, 0.104f), C( 0.303f, 0.220f, -0.058f), C(-0.428f, 0.170f, 0.104f) });
            Add("TrollFrost", new[] { C( 0.128f, 0.460f, 0.089f), C( 0.225f, 0.460f, -0.049f), C( 0.364f, 0.210f, 0.158f), C( 0.017f, 0.460f, 0.020f), C( 0.294f, 0.260f, -0.092f), C(-0.456f, 0.460f, 0.089f), C( 0.086f, 0.460f, -0.049f), C(-0.283f, 0.210f, 0.158f) });
            // Every name in this list, Skeleton_Friendly included, maps to the one array;
            // Skeleton_DeepNorth on the next line gets its own.
            Add("Skeleton Skeleton_Hildir Skeleton_Hildir_nochest Skeleton_Meadows Skeleton_Meadows_noarcher Skeleton_Mountains Skeleton_Mountains_noarcher Skeleton_NoArcher Skeleton_Poison Skeleton_Swamps Skeleton_Swamps_noarcher Skeleton_Friendly", new[] { C( 0.158f, -0.410f, 0.082f), C(-0.008f, 0.040f, -0.025f), C(-0.481f, -0.160f, 0.010f), C(-0.294f, -0.360f, -0.051f), C(-0.053f, -0.010f, 0.046f), C( 0.469f, -0.410f, 0.082f), C( 0.261f, 0.040f, -0.025f), C( 0.058f, -0.010f, 0.046f) });
            Add("Skeleton_DeepNorth", new[] { C( 0.225f, -0.360f, 0.070f), C( 0.039f, 0.090f, -0.022f), C(-0.122f, -0.110f, 0.009f), C( 0.406f, -0.310f, -0.043f), C( 0.086f, 0.040f, 0.039f), C(-0.422f, -0.360f, 0.070f), C(-0.053f, 0.090f, -0.022f), C( 0.467f, 0.040f, 0.039f) });
            // The sleeping variants are registered under their own names, so they look the same as
            // their awake forms.
            Add("Draugr Draugr_sleeping Draugr_Elite Draugr_Elite_sleeping", new[] { C( 0.033f, 0.180f, 0.044f), C( 0.303f, 0.190f, -0.024f), C(-0.133f, 0.030f, 0.010f), C( 0.394f, -0.220f, 0.078f), C(-0.308f, -0.170f, -0.049f), C(-0.178f, 0.180f, 0.044f), C(-0.419f, 0.190f, -0.024f), C(-0.067f, 0.180f, 0.044f) });
            Add("Draugr_Ranged Draugr_Ranged_sleeping", new[] { C( 0.242f, 0.140f, 0.042f), C(-0.125f, 0.190f, -0.023f), C( 0.403f, -0.010f, 0.009f), C(-0.058f, -0.260f, 0.074f), C(-0.411f, -0.210f, -0.046f), C(-0.092f, 0.140f, 0.042f), C(-0.300f, 0.190f, -0.023f), C(-0.169f, 0.140f, 0.042f) });
            Add("Leech Leech_cave", new[] { C( 0.072f, -0.180f, 0.118f), C(-0.136f, -0.130f, -0.065f), C( 0.308f, -0.330f, 0.026f), C(-0.386f, -0.530f, -0.131f), C( 0.106f, -0.580f, 0.210f), C(-0.247f, -0.180f, 0.118f), C( 0.475f, -0.130f, -0.065f), C( 0.206f, -0.180f, 0.118f) });
            Add("Wolf Wolf_spiritcaller", new[] { C( 0.117f, 0.350f, 0.185f), C(-0.422f, 0.400f, -0.058f), C( 0.050f, 0.400f, -0.115f), C( 0.006f, 0.400f, 0.023f), C( 0.486f, 0.350f, 0.185f), C(-0.236f, 0.400f, -0.058f), C( 0.083f, 0.400f, 0.104f), C( 0.144f, 0.400f, 0.104f) });
            // Bjorn_spiritcaller shares with Bjorn, just as the Boar and Wolf spiritcaller names
            // share with theirs.
            Add("Bjorn Bjorn_sleeping Bjorn_spiritcaller", new[] { C( 0.006f, 0.280f, 0.032f), C( 0.072f, -0.120f, 0.058f), C(-0.419f, 0.330f, -0.018f), C( 0.442f, 0.130f, 0.007f), C(-0.039f, -0.070f, -0.036f), C(-0.281f, 0.280f, 0.032f), C( 0.372f, 0.330f, -0.018f), C( 0.100f, 0.280f, 0.032f) });
            Add("Unbjorn", new[] { C( 0.172f, 0.160f, -0.016f), C(-0.467f, -0.040f, 0.006f), C(-0.169f, -0.240f, -0.031f), C( 0.039f, 0.110f, 0.028f), C( 0.483f, -0.290f, 0.050f), C(-0.281f, 0.160f, -0.016f), C(-0.039f, 0.110f, 0.028f), C( 0.100f, -0.290f, 0.050f) });
            // Goblin, GoblinArcher and Goblin_Gem share this array; GoblinDeepNorth and the brute
            // names below have separate ones.
            Add("Goblin GoblinArcher Goblin_Gem", new[] { C( 0.156f, 0.010f, 0.114f), C( 0.322f, 0.060f, -0.063f), C(-0.081f, -0.140f, 0.025f), C( 0.414f, -0.390f, 0.203f), C( 0.461f, -0.340f, -0.127f), C(-0.289f, 0.010f, 0.114f), C(-0.400f, 0.060f, -0.063f), C(-0.158f, 0.010f, 0.114f) });
            Add("GoblinDeepNorth", new[] { C( 0.311f, 0.610f, 0.069f), C( 0.450f, 0.660f, -0.038f), C(-0.411f, 0.460f, 0.015f), C(-0.231f, 0.210f, 0.122f), C( 0.242f, 0.260f, -0.076f), C( 0.403f, 0.610f, 0.069f), C(-0.300f, 0.660f, -0.038f), C(-0.058f, 0.610f, 0.069f) });
            Add("GoblinBrute GoblinBrute_Hildir", new[] { C(-0.156f, 0.020f, -0.034f), C( 0.247f, -0.030f, 0.061f), C(-0.233f, -0.180f, 0.014f), C( 0.178f, -0.380f, -0.068f), C(-0.475f, -0.430f, 0.109f), C( 0.386f, 0.020f, -0.034f), C(-0.364f, -0.030f, 0.061f), C(-0.122f, -0.030f, 0.061f) });
            Add("Hare", new[] { C( 0.003f, 0.450f, 0.031f), C( 0.464f, 0.050f, 0.054f), C(-0.064f, 0.460f, -0.017f), C( 0.303f, 0.300f, 0.007f), C(-0.350f, 0.050f, 0.054f), C(-0.489f, 0.100f, -0.028f), C(-0.169f, 0.450f, 0.031f), C( 0.031f, 0.450f, 0.031f) });
            Add("Seeker", new[] { C( 0.350f, -0.090f, 0.028f), C(-0.061f, -0.040f, -0.016f), C(-0.303f, -0.240f, 0.006f), C(-0.489f, -0.490f, 0.050f), C( 0.050f, -0.440f, -0.028f), C(-0.192f, -0.090f, 0.028f), C( 0.419f, -0.040f, -0.016f), C( 0.078f, -0.090f, 0.028f) });
            Add("SeekerBrute", new[] { C(-0.383f, 0.180f, -0.024f), C( 0.075f, 0.130f, 0.043f), C( 0.478f, -0.020f, 0.010f), C(-0.244f, -0.220f, -0.047f), C( 0.208f, -0.270f, 0.076f), C(-0.003f, 0.130f, 0.043f), C(-0.133f, 0.180f, -0.024f), C( 0.108f, 0.130f, 0.043f) });
            Add("Gjall", new[] { C( 0.458f, 0.110f, 0.089f), C(-0.264f, 0.110f, -0.049f), C( 0.292f, 0.110f, 0.020f), C(-0.083f, 0.080f, 0.158f), C(-0.403f, 0.110f, -0.057f), C( 0.056f, 0.110f, 0.089f), C(-0.022f, 0.110f, -0.049f), C( 0.189f, 0.110f, 0.089f) });
            Add("Tick", new[] { C(-0.056f, 0.210f, -0.076f), C( 0.156f, 0.010f, 0.038f), C(-0.483f, -0.240f, 0.301f), C(-0.297f, -0.190f, -0.076f), C( 0.056f, 0.160f, 0.169f), C( 0.425f, 0.210f, -0.076f), C(-0.186f, 0.160f, 0.169f), C( 0.083f, 0.160f, 0.169f) });
            // All seven Dverger names, the mages included, share this one array.
            Add("Dverger DvergerAshlands DvergerDeepNorth DvergerMage DvergerMageFire DvergerMageIce DvergerMageSupport", new[] { C( 0.297f, -0.030f, 0.062f), C(-0.461f, 0.020f, -0.034f), C(-0.350f, -0.180f, 0.014f), C( 0.158f, -0.360f, -0.069f), C( 0.478f, -0.360f, 0.110f), C(-0.050f, -0.030f, 0.062f), C( 0.408f, 0.020f, -0.034f), C(-0.322f, -0.030f, 0.062f) });
            Add("Asksvin", new[] { C(-0.219f, 0.280f, 0.045f), C( 0.322f, 0.330f, -0.025f), C( 0.461f, 0.130f, 0.010f), C(-0.186f, -0.120f, 0.080f), C(-0.297f, -0.070f, -0.032f), C( 0.183f, 0.280f, 0.045f), C(-0.428f, 0.330f, -0.025f), C(-0.158f, 0.280f, 0.045f) });
            Add("Asksvin_hatchling", new[] { C(-0.178f, 0.160f, 0.059f), C( 0.364f, 0.180f, -0.032f), C(-0.497f, 0.010f, 0.013f), C(-0.144f, -0.240f, 0.104f), C(-0.256f, -0.190f, -0.065f), C( 0.225f, 0.160f, 0.059f), C(-0.386f, 0.180f, -0.032f), C(-0.117f, 0.160f, 0.059f) });
            // Troll_Summoned is grouped with the Charred names and so uses their array, not the
            // Troll array registered earlier.
            Add("Charred_Archer Charred_Mage Charred_Melee Charred_Twitcher Charred_Archer_Fader Charred_Melee_Dyrnwyn Charred_Melee_Fader Charred_Twitcher_Summoned Troll_Summoned", new[] { C(-0.461f, 0.230f, 0.017f), C( 0.461f, 0.280f, -0.007f), C(-0.058f, 0.080f, 0.004f), C( 0.219f, 0.230f, 0.017f), C(-0.428f, -0.170f, 0.030f), C( 0.081f, -0.120f, -0.007f), C(-0.128f, 0.230f, 0.017f), C( 0.400f, 0.230f, 0.017f) });
            Add("Elaking ElakingLantern", new[] { C(-0.311f, -0.070f, 0.237f), C(-0.025f, 0.380f, -0.074f), C( 0.411f, 0.180f, 0.030f), C(-0.450f, -0.020f, -0.112f), C( 0.042f, 0.330f, 0.133f), C( 0.342f, 0.380f, -0.074f), C(-0.131f, -0.070f, 0.237f), C(-0.069f, 0.330f, 0.133f) });
            Add("FallenWarrior", new[] { C(-0.464f, -0.420f, 0.326f), C(-0.278f, 0.030f, -0.102f), C( 0.375f, -0.170f, 0.041f), C(-0.036f, -0.370f, -0.203f), C( 0.075f, -0.420f, 0.326f), C(-0.417f, 0.030f, -0.102f), C( 0.042f, -0.020f, 0.183f), C( 0.486f, -0.420f, 0.326f) });
            Add("Moose Moose_spiritcaller", new[] { C(-0.017f, 0.390f, 0.089f), C( 0.419f, -0.010f, 0.158f), C(-0.303f, 0.400f, -0.049f), C( 0.050f, 0.240f, 0.020f), C( 0.253f, 0.040f, -0.099f), C(-0.061f, 0.390f, 0.089f), C(-0.489f, 0.400f, -0.049f), C( 0.078f, -0.010f, 0.158f) });
            // Seal is the last entry; a prefab absent from every line makes TryGet return false.
            Add("Seal", new[] { C(-0.464f, 0.320f, 0.322f), C( 0.444f, 0.400f, -0.100f), C( 0.075f, 0.400f, 0.040f), C(-0.417f, 0.370f, -0.201f), C(-0.097f, 0.320f, 0.322f), C(-0.278f, 0.400f, -0.100f), C( 0.042f, 0.400f, 0.181f), C( 0.103f, 0.400f, 0.181f) });
        }

        /// <summary>
        /// Shorthand that keeps the table lines compact. Its argument order sets what TryGet's
        /// Vector3 holds in x, y and z: hue, saturation, brightness.
        /// </summary>
        private static Vector3 C(float hue, float saturation, float brightness) => new Vector3(hue, saturation, brightness);

        /// <summary>
        /// Splits on single spaces, so names must be separated by exactly one. A name repeated on a
        /// later line is replaced by whichever Add call comes last.
        /// </summary>
        private static void Add(string prefabs, params Vector3[] looks) {
            // The array is stored by reference, not copied, so all names on a line share it.
            foreach (string prefab in prefabs.Split(' ')) Looks[prefab] = looks;
        }
    }
}
