using System.Collections.Generic;

namespace PeldeBex.Blueprints
{
    /// <summary>
    /// A named list of pieces, each placed relative to the blueprint's anchor.
    /// </summary>
    internal sealed class Blueprint
    {
        public readonly string Name;
        public readonly IReadOnlyList<BlueprintPiece> Pieces;

        public Blueprint(string name, IReadOnlyList<BlueprintPiece> pieces)
        {
            Name = name;
            Pieces = pieces;
        }
    }

    internal sealed class BlueprintPiece
    {
        public readonly string Prefab;
        public readonly BpVec Position;
        public readonly BpQuat Rotation;

        public BlueprintPiece(string prefab, BpVec position, BpQuat rotation)
        {
            Prefab = prefab;
            Position = position;
            Rotation = rotation;
        }
    }

    internal readonly struct BpVec
    {
        public readonly float X, Y, Z;

        public BpVec(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    internal readonly struct BpQuat
    {
        public readonly float X, Y, Z, W;

        public BpQuat(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    /// <summary>
    /// A position and rotation, as BlueprintMath turns them between world and blueprint space.
    /// </summary>
    internal readonly struct BpPose
    {
        public readonly BpVec Position;
        public readonly BpQuat Rotation;

        public BpPose(BpVec position, BpQuat rotation) { Position = position; Rotation = rotation; }
    }
}
