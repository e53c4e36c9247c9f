/*
 * Defines two enumerations of bot modes and bot moods.
 */
namespace RepoBots
{
    internal enum BotMode { Loot, Follow, Stay, Truck }

    /// <summary>
    /// None is value zero, so an unset BotMood equals None.
    /// </summary>
    internal enum BotMood { None, Happy, Scared, Angry, Sad, Silly, Calm, Curious, Pain }
}
