using BepInEx.Configuration;

namespace MellaTor
{
    /// <summary>
    /// A setting tied to its feature: the number times its strength percentage (a null strength
    /// counts as 100) while the feature's toggle is on, and 0 while it is off. Read afresh on each
    /// access, so changes in the config take effect at once.
    /// </summary>
    internal sealed class Scaled
    {
        private readonly ConfigEntry<float> value, strength;
        private readonly ConfigEntry<bool> on;

        internal Scaled(ConfigEntry<float> value, ConfigEntry<bool> on, ConfigEntry<float> strength)
        {
            this.value = value; this.on = on; this.strength = strength;
        }

        internal float Value => on.Value ? value.Value * (strength == null ? 1f : strength.Value / 100f) : 0f;
    }
}
