/*
 * Binds five settings for capturing, previewing and placing blueprints from the plug-in's config
 * file into read-only entries that callers read through Value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PeldeBex.Blueprints
{
    /// <summary>
    /// The settings, bound from the plug-in's config file.
    /// </summary>
    internal sealed class ModConfig
    {
        public readonly ConfigEntry<float> CaptureRadius;
        public readonly ConfigEntry<int> CaptureMaxPieces;
        public readonly ConfigEntry<int> PreviewMaxPieces;
        public readonly ConfigEntry<int> PlacePiecesPerFrame;
        public readonly ConfigEntry<KeyCode> PlaceKey;

        public ModConfig(ConfigFile file)
        {
            // Bind adds each entry with its default and description when the file lacks it, and
            // otherwise reads the stored value; the section and key pair, such as Capture/Radius,
            // names it in the file.
            CaptureRadius = file.Bind("Capture", "Radius", 10f, "Metres around the player that 'bp save' takes when no radius is typed.");
            CaptureMaxPieces = file.Bind("Capture", "MaxPieces", 500, "Most pieces one blueprint holds; the nearest are kept.");
            PreviewMaxPieces = file.Bind("Preview", "MaxPieces", 300, "Most pieces the ghost preview shows, lowest first.");
            PlacePiecesPerFrame = file.Bind("Place", "PiecesPerFrame", 5, "Pieces placed each frame.");
            PlaceKey = file.Bind("Place", "Key", KeyCode.B, "Key that places the loaded blueprint in build mode.");
        }
    }
}
