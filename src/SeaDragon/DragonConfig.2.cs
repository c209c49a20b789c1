using BepInEx.Configuration;
using SeaDragon.Core;

namespace SeaDragon
{
    /// <summary>
    /// Binds every setting. Flight-shape, health, drop and inventory-loss entries carry
    /// IsAdminOnly. Timing, chance and reward-check entries are bound without it.
    /// </summary>
    internal static partial class DragonConfig
    {
    }
}
