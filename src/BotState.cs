using UnityEngine;

namespace RepoBots;

/// <summary>State the host sends for each bot: transforms plus a few packed flags.</summary>
internal struct BotState
{
    internal Vector3 Position;
    internal Quaternion Rotation;
    internal Vector3 CameraPosition;
    internal Quaternion CameraRotation;
    internal Vector3 VelocityWorld;
    internal Vector3 Puller;
    internal Vector3 AimPoint;
    internal bool Crouching;
    internal bool Sprinting;
    internal bool Crawling;
    internal bool Moving;
    internal bool Grounded;
    internal int Expression;   // -1 none, else BotExpression id
    internal Vector3 DriveInput; // raw body input; the input direction is used instead when zero

    internal int Flags
    {
        // Bits 0-4 hold the booleans and bits 5-9 hold Expression+1: expression 3 with Moving set
        // gives 8 | (4<<5) = 136.
        get => (Crouching ? 1 : 0) | (Sprinting ? 2 : 0) | (Crawling ? 4 : 0)
             | (Moving ? 8 : 0) | (Grounded ? 16 : 0) | (((Expression + 1) & 31) << 5);
    }

    internal void SetFlags(int f)
    {
        Crouching = (f & 1) != 0;
        Sprinting = (f & 2) != 0;
        Crawling = (f & 4) != 0;
        Moving = (f & 8) != 0;
        Grounded = (f & 16) != 0;
        // Only five bits are kept, so expressions must fall in -1..30; larger ids wrap around.
        Expression = ((f >> 5) & 31) - 1;
    }
}
