/*
 * Lets the player save the player-built pieces around them to a blueprint file, and list, load and
 * delete those files through the 'bp' console command. It also shows a ghost preview of the loaded
 * blueprint at the build aim point, and places every piece with one key press. All state is static
 * and shared between the command handlers, the per-frame Tick and the placing coroutine: the
 * config set by Init, the loaded blueprint, the current target and the preview objects. Tick keeps
 * the preview in step with the aim point and, on the place key, calls PlaceAt. PlaceAt plans the
 * pieces and checks their full cost before a coroutine places them a few per frame. Preview ghosts
 * are built in batches across frames and freed by DestroyPreview when the blueprint changes or
 * there is nothing left to preview.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PeldeBex.Core;

namespace PeldeBex.Blueprints
{
    internal static class BlueprintControl
    {
        /// <summary>
        /// Load refuses any file longer than this many bytes (8 MiB) before reading it into memory.
        /// </summary>
        private const long MaxFileBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Upper bound on ghosts tried in one BuildGhosts call, so a large blueprint spreads its
        /// preview cost over several frames.
        /// </summary>
        private const int GhostsPerFrame = 25;

        /// <summary>
        /// Set by Init; methods that need settings fall back to built-in defaults, or return early,
        /// while it is null.
        /// </summary>
        private static ModConfig _cfg;
        /// <summary>
        /// The blueprint that PlaceAt places and the preview draws. Load stores its pieces sorted
        /// bottom up, and Save swaps it for a fresh capture when it overwrites the same name.
        /// </summary>
        private static Blueprint _loaded;
        /// <summary>
        /// The target fields hold the aim point and yaw from the last UpdatePreview. Tick places at
        /// them only while _hasTarget is true, and every path that stops or hides the preview
        /// clears it.
        /// </summary>
        private static bool _hasTarget;
        private static UnityEngine.Vector3 _targetAnchor;
        private static float _targetYaw;

        /// <summary>
        /// True from PlaceAt starting the coroutine until the coroutine's finally block, and makes
        /// PlaceAt refuse a second placement in the meantime.
        /// </summary>
        private static bool _placing;
        /// <summary>
        /// Set while the placing loop waits for stamina, so the empty-bar flash fires once per
        /// pause instead of on every frame.
        /// </summary>
        private static bool _pausedForStamina;

        /// <summary>
        /// Counts the faults AfterFault has seen; only the first three are written to the log in
        /// full. Once _turnedOff is set, nothing here clears it.
        /// </summary>
        private static int _faultLines;
        private static bool _turnedOff;

        /// <summary>
        /// AfterFault feeds every fault into this counter, and the feature turns itself off when
        /// Record returns true.
        /// </summary>
        private static readonly FaultCounter Faults = new FaultCounter(3, 10f);

        /// <summary>
        /// Parent of every ghost. Its transform carries the aim point and yaw, so the ghosts keep
        /// the blueprint's relative poses as local offsets.
        /// </summary>
        private static UnityEngine.GameObject _previewRoot;
        /// <summary>
        /// The blueprint the current ghosts belong to. It is compared by reference, so any new
        /// Blueprint object starts a fresh preview.
        /// </summary>
        private static Blueprint _previewFor;
        /// <summary>
        /// How many loaded pieces have been tried as ghosts, and how many to try; BuildGhosts works
        /// until the first reaches the second.
        /// </summary>
        private static int _previewBuilt;
        private static int _previewLimit;
        /// <summary>
        /// Every material copy made for ghosts, kept so DestroyPreview can destroy them, since
        /// runtime materials belong to no GameObject.
        /// </summary>
        private static readonly List<UnityEngine.Material> PreviewMaterials = new List<UnityEngine.Material>();
        /// <summary>
        /// Set when a ghost comes out networked. The preview then stays off until the next Load
        /// clears the flag.
        /// </summary>
        private static bool _previewBroken;

        public static int LastPlaced { get; private set; }
        public static int LastSkipped { get; private set; }
        /// <summary>
        /// Text of the last report; RunCommand returns it or echoes it after each subcommand.
        /// </summary>
        public static string LastMessage { get; private set; } = "";
        public static bool Placing { get { return _placing; } }
        public static bool PausedForStamina { get { return _pausedForStamina; } }
        public static bool TurnedOff { get { return _turnedOff; } }
        /// <summary>
        /// Null when nothing is loaded, and LoadedCount is then 0.
        /// </summary>
        public static string Loaded { get { return _loaded == null ? null : _loaded.Name; } }
        public static int LoadedCount { get { return _loaded == null ? 0 : _loaded.Pieces.Count; } }

        /// <summary>
        /// Blueprints are stored as files in a subfolder of the BepInEx config folder.
        /// </summary>
        public static string Folder
        {
            get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PeldeBex.Blueprints"); }
        }

        /// <summary>
        /// Must run before Tick does anything, because Tick returns early while the config is null.
        /// </summary>
        public static void Init(ModConfig cfg)
        {
            _cfg = cfg;
        }

        /// <summary>
        /// Only the preview objects and their materials are freed here; the loaded blueprint stays.
        /// </summary>
        public static void Shutdown()
        {
            DestroyPreview();
        }

        /// <summary>
        /// Logs the message, keeps it as LastMessage and shows it in the center of the screen of
        /// the given player, or of the local player. When center is given, the screen shows that
        /// text instead. With no player nothing is shown.
        /// </summary>
        private static void Report(string message, Player player = null, string center = null)
        {
            LastMessage = message;
            Log.Debug(message);
            if (player == null) player = Player.m_localPlayer;
            if (player != null) player.Message(MessageHud.MessageType.Center, center ?? message, 0, null);
        }

        /// <summary>
        /// Reports the message and returns the error code, so Save can do both in one statement.
        /// </summary>
        private static int Fail(int code, string message)
        {
            Report(message);
            return code;
        }

        /// <summary>
        /// Example: 1 gives "1 piece", while 0 and 3 give "0 pieces" and "3 pieces".
        /// </summary>
        private static string Plural(int count)
        {
            return count + (count == 1 ? " piece" : " pieces");
        }

        /// <summary>
        /// Captures up to the capped number of player-placed pieces within radius of the player,
        /// stores them relative to an anchor, and writes them to the named file. Returns the number
        /// saved. Failures return -1 for a bad name, -2 outside the world, -3 when nothing
        /// qualifies and -4 when the write fails; RunCommand treats any negative result as failure.
        /// </summary>
        public static int Save(Player player, string name, float radius)
        {
            var bad = BlueprintFormat.NameProblem(name);
            if (bad != null) return Fail(-1, bad);
            if (player == null || ZNetScene.instance == null) return Fail(-2, "You need to be in the world to save a blueprint.");
            // The radius and the piece cap both pass through BlueprintMath clamps; the cap starts
            // from 500 when no config is set.
            radius = BlueprintMath.ClampRadius(radius);
            int max = BlueprintMath.ClampCaptureMax(_cfg != null ? _cfg.CaptureMaxPieces.Value : 500);

            // Distances, and so which pieces survive the cap, are measured from the player's
            // position.
            var origin = player.transform.position;
            var found = new List<Piece>();
            Piece.GetAllPiecesInRadius(origin, radius, found);

            // Save is the only place a prefab name comes from, so a bad one is kept out here.
            var picked = new List<KeyValuePair<float, KeyValuePair<string, UnityEngine.Transform>>>();
            foreach (var piece in found)
            {
                // Only pieces placed by a player and backed by a valid network object are
                // captured.
                if (piece == null || !piece.IsPlacedByPlayer()) continue;
                var view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;

                // The name comes from the prefab that the network record points to, not from the
                // object in the scene, so the same name can be looked up again when loading.
                var source = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
                if (source == null || source.GetComponent<Piece>() == null) continue;

                var prefab = source.name;
                if (BlueprintFormat.PrefabProblem(prefab) != null) continue;

                picked.Add(new KeyValuePair<float, KeyValuePair<string, UnityEngine.Transform>>(
                    UnityEngine.Vector3.Distance(origin, piece.transform.position),
                    new KeyValuePair<string, UnityEngine.Transform>(prefab, piece.transform)));
            }
            // The radius prints with at most one decimal, so 10 shows as "10" and 12.5 as "12.5".
            if (picked.Count == 0) return Fail(-3, "No player-built pieces within " + radius.ToString("0.#") + " m of you.");

            // Example: with a cap of 2 and distances 5, 2 and 2 found in that order, both pieces
            // at 2 m are kept, the first-found one first, and the report notes the limit.
            bool truncated = picked.Count > max;
            // Nearest first, ties kept in the order they were found, then flattened.
            var chosen = picked.Select((f, i) => new { f, i }).OrderBy(x => x.f.Key).ThenBy(x => x.i).Take(max).Select(x => x.f.Value).ToList();

            // Positions are listed in the same order as chosen, so an index from BottomToTop picks
            // the matching piece and rotation.
            var world = chosen.Select(c => ToBp(c.Value.position)).ToList();
            // Every stored position and rotation is made relative to this anchor, which is derived
            // from all the captured positions.
            BpVec anchor = BlueprintMath.AnchorFrom(world);

            // Written bottom up, so the pieces are stored in the order they are placed.
            var pieces = new List<BlueprintPiece>(chosen.Count);
            foreach (int index in BlueprintMath.BottomToTop(world))
            {
                var c = chosen[index];
                var relative = BlueprintMath.ToRelative(anchor, world[index], ToBp(c.Value.rotation));
                pieces.Add(new BlueprintPiece(c.Key, relative.Position, relative.Rotation));
            }
            var bp = new Blueprint(name, pieces);

            // Written to a temporary file first and then swapped in, so a failed write
            // leaves the old file as it was.
            string temp = null;
            try
            {
                string text = BlueprintFormat.Serialize(bp);
                System.IO.Directory.CreateDirectory(Folder);
                string path = System.IO.Path.Combine(Folder, BlueprintFormat.FileName(name));
                temp = path + ".tmp";
                System.IO.File.WriteAllText(temp, text, new UTF8Encoding(false));
                // File.Replace needs an existing target, so a new name is moved into place
                // instead; no backup copy is kept.
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null);
                else System.IO.File.Move(temp, path);
                // Cleared only after the swap, so the catch block deletes a leftover temporary
                // file only when the write or the swap failed.
                temp = null;
            }
            catch (Exception ex)
            {
                Log.Warning("Could not write blueprint " + name + ": " + ex);
                // Errors during cleanup are ignored, so the original failure is the one reported.
                try { if (temp != null && System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch (Exception) { }
                return Fail(-4, "Could not save " + name + ": " + ex.Message);
            }

            // A loaded blueprint with the same name is replaced by this capture, so the next
            // placement uses it; the preview, keyed by reference, rebuilds for it.
            if (_loaded != null && string.Equals(_loaded.Name, name, StringComparison.Ordinal)) _loaded = bp;
            Report("Saved " + name + ": " + pieces.Count + " pieces" + (truncated ? " (limit of " + max + " reached, nearest kept)" : ""), player);
            return pieces.Count;
        }

        private static string PathFor(string name)
        {
            return System.IO.Path.Combine(Folder, BlueprintFormat.FileName(name));
        }

        // Every blueprint with its size read from the first three lines of its file, and -1
        // when that cannot be read.
        public static List<KeyValuePair<string, int>> List()
        {
            var result = new List<KeyValuePair<string, int>>();
            if (!System.IO.Directory.Exists(Folder)) return result;
            foreach (string file in System.IO.Directory.GetFiles(Folder, "*.blueprint").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                string name = System.IO.Path.GetFileNameWithoutExtension(file);
                // Files whose names would not pass as blueprint names are left out of the list.
                if (!BlueprintFormat.IsValidName(name)) continue;
                int pieces = -1;
                try
                {
                    // Only the header lines are read, so listing stays cheap for large files. A
                    // header problem or read error leaves the count at -1.
                    if (BlueprintFormat.ParseHeader(System.IO.File.ReadLines(file).Take(3).ToList(), out _, out int count) == null) pieces = count;
                }
                catch (Exception ex)
                {
                    Log.Warning("Could not read " + file + ": " + ex.Message);
                }
                result.Add(new KeyValuePair<string, int>(name, pieces));
            }
            return result;
        }

        // Keeps the loaded blueprint when the file will not read.
        public static bool Load(string name)
        {
            var bad = BlueprintFormat.NameProblem(name);
            if (bad != null) { Report(bad); return false; }

            string path = PathFor(name);
            if (!System.IO.File.Exists(path)) { Report("No blueprint named " + name + ". Use 'bp list' to see them."); return false; }

            ParseResult parsed;
            try
            {
                // The size check runs before ReadAllText, so an oversized file is never read.
                if (new System.IO.FileInfo(path).Length > MaxFileBytes) { Report("Could not load " + name + ": the file is too big."); return false; }
                parsed = BlueprintFormat.Parse(System.IO.File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                Log.Warning("Could not read blueprint " + name + ": " + ex);
                Report("Could not load " + name + ": " + ex.Message);
                return false;
            }

            if (!parsed.Ok) { Report("Could not load " + name + ": " + parsed.Error); return false; }

            // Sorting bottom up means the preview, which draws pieces in list order up to its
            // limit, shows the lowest ones.
            _loaded = new Blueprint(name, BlueprintMath.SortedBottomUp(parsed.Blueprint.Pieces));
            // A new blueprint drops the old target and clears the broken-preview flag, giving the
            // preview another try.
            _hasTarget = false;
            _previewBroken = false;
            DestroyPreview();

            // The count, then the cost, then how many of the pieces the preview draws.
            string first = "Loaded " + name + ": " + Plural(_loaded.Pieces.Count);
            // Example: 450 pieces with a clamped preview limit of 300 add ". The preview shows the
            // lowest 300".
            int shown = BlueprintMath.ClampPreviewMax(_cfg != null ? _cfg.PreviewMaxPieces.Value : 300);
            string tail = _loaded.Pieces.Count > shown ? ". The preview shows the lowest " + shown : "";
            string cost = CostSummary(_loaded);
            string wide = first + (cost.Length > 0 ? ". Cost: " + cost : "") + tail;
            // When the message with its cost does not fit the center of the screen, the screen
            // shows it without the cost. The log and LastMessage keep the full text.
            string center = BlueprintMath.FitsCenter(wide) ? wide : first + tail + ". The full cost is in the console (F5)";
            Report(wide, null, center);
            return true;
        }

        public static void Clear()
        {
            // Sets LastMessage without showing it on screen; RunCommand writes it to the console
            // instead.
            _loaded = null;
            _hasTarget = false;
            DestroyPreview();
            LastMessage = "Blueprint cleared";
        }

        public static bool Delete(string name)
        {
            var bad = BlueprintFormat.NameProblem(name);
            if (bad != null) { Report(bad); return false; }

            string path = PathFor(name);
            if (!System.IO.File.Exists(path)) { Report("No blueprint named " + name + "."); return false; }

            try { System.IO.File.Delete(path); }
            catch (Exception ex) { Report("Could not delete " + name + ": " + ex.Message); return false; }

            // Deleting the loaded blueprint's file also unloads it and removes its preview.
            if (_loaded != null && string.Equals(_loaded.Name, name, StringComparison.Ordinal)) Clear();
            Report("Deleted " + name);
            return true;
        }

        internal static void RegisterCommand()
        {
            // Registers the 'bp' console command. A failure is logged and not passed on to the
            // caller.
            try
            {
                new Terminal.ConsoleCommand("bp", "save <name> [radius] | list | load <name> | clear | delete <name> - save and place blueprints of your build",
                    new Terminal.ConsoleEventFailable((Terminal.ConsoleEventArgs args) => RunCommand(args)));
            }
            catch (Exception ex)
            {
                Log.Error("Could not add the bp command: " + ex);
            }
        }

        private const string Usage = "Usage: bp save <name> [radius] | bp list | bp load <name> | bp clear | bp delete <name>";

        /// <summary>
        /// args[0] is the command itself, so args[1] is the subcommand and args[2] the name.
        /// Returns the usage or failure text as a string, or true after writing the result to the
        /// console context when there is one.
        /// </summary>
        private static object RunCommand(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2) return Usage;
            switch (args[1].ToLowerInvariant())
            {
                case "save":
                    if (args.Length < 3) return Usage;
                    // The radius argument is optional and parsed with the invariant culture, so
                    // "12.5" works under any system locale. Without it, the configured radius is
                    // used, or 10 m when no config is set.
                    float radius = _cfg != null ? _cfg.CaptureRadius.Value : 10f;
                    if (args.Length > 3 && !float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out radius)) return "The radius '" + args[3] + "' is not a number.";
                    if (Save(Player.m_localPlayer, args[2], radius) < 0) return LastMessage;
                    args.Context?.AddString(LastMessage);
                    return true;
                case "list":
                    var all = List();
                    if (all.Count == 0) { args.Context?.AddString("No blueprints saved yet. They go in " + Folder); return true; }
                    foreach (var found in all)
                    {
                        // The loaded blueprint is marked by an exact, case-sensitive name match.
                        string mark = string.Equals(found.Key, Loaded, StringComparison.Ordinal) ? " (loaded)" : "";
                        // A count of -1 from List prints as "unreadable".
                        string size = found.Value >= 0 ? Plural(found.Value) : "unreadable";
                        args.Context?.AddString(found.Key + ": " + size + mark);
                    }
                    return true;
                case "load":
                    if (args.Length < 3) return Usage;
                    if (!Load(args[2])) return LastMessage;
                    args.Context?.AddString(LastMessage);
                    return true;
                case "clear":
                    Clear();
                    args.Context?.AddString(LastMessage);
                    return true;
                case "delete":
                    if (args.Length < 3) return Usage;
                    if (!Delete(args[2])) return LastMessage;
                    args.Context?.AddString(LastMessage);
                    return true;
                default:
                    return Usage;
            }
        }

        public static void Tick()
        {
            // Runs each frame. Without a blueprint, player or config, the preview is destroyed.
            // Outside build mode, when dead or with no tool in hand, the preview is only hidden,
            // so ghosts already built are reused later.
            var player = Player.m_localPlayer;
            if (_loaded == null || player == null || _cfg == null)
            {
                _hasTarget = false;
                // The check avoids calling DestroyPreview every frame once everything is already
                // gone.
                if (_previewRoot != null || PreviewMaterials.Count > 0) DestroyPreview();
                return;
            }
            // Only in build mode, alive, with a tool in hand.
            if (!player.InPlaceMode() || player.IsDead() || player.GetRightItem() == null || GameCamera.instance == null)
            {
                _hasTarget = false;
                HidePreview();
                return;
            }

            // The preview updates before the input checks, so the target it stores is the one a
            // key press uses.
            UpdatePreview(player);
            // Nothing is placed while the player's input is taken elsewhere or the piece selection
            // menu is open.
            if (!player.TakeInput() || Hud.IsPieceSelectionVisible()) return;
            if (!ZInput.GetKeyDown(_cfg.PlaceKey.Value, false)) return;
            if (_hasTarget) PlaceAt(player, _targetAnchor, _targetYaw);
            else Report("Aim at a spot within reach to place the blueprint.", player);
        }

        // Called when a tick throws.
        public static void AfterFault(Exception ex)
        {
            // The target and preview are dropped first, with errors swallowed, so a broken preview
            // cannot throw again from here.
            _hasTarget = false;
            try { DestroyPreview(); } catch (Exception) { }

            // Example: faults seen with the counter at 0, 1 and 2 log their full exception; later
            // ones are only counted by Faults.
            if (_faultLines++ < 3) Log.Warning("Blueprint tick failed: " + ex);
            // Once Record reports the limit, the feature is switched off for the rest of the
            // session and the player is told why on screen.
            if (!Faults.Record(UnityEngine.Time.unscaledTime)) return;

            _turnedOff = true;
            const string msg = "Blueprints hit repeated errors, likely from a game update. The preview and place key are off until you restart.";
            Log.Error(msg);
            LastMessage = msg;
            try
            {
                if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg, 0, null, false, true);
            }
            catch (Exception) { }
        }

        // ----------------------------------------------------------------
        // Preview
        // ----------------------------------------------------------------

        private static void HidePreview()
        {
            // Hides without destroying, so built ghosts survive leaving and re-entering build
            // mode.
            if (_previewRoot != null && _previewRoot.activeSelf) _previewRoot.SetActive(false);
        }

        /// <summary>
        /// Takes the aim point from the game's piece ray test, and the yaw from the player's
        /// rotation step times the step count. It stores them as the target, then builds any
        /// remaining ghosts and moves the root there. Example: a 22.5 degree step at count 3 gives
        /// a yaw of 67.5.
        /// </summary>
        private static void UpdatePreview(Player player)
        {
            // A broken preview also leaves no target, so the place key cannot place while the
            // preview is off.
            if (_previewBroken) { _hasTarget = false; return; }

            float yaw = player.m_placeRotationDegrees * player.m_placeRotation;
            bool found = player.PieceRayTest(out UnityEngine.Vector3 point, out _, out _, out _, out _, false);

            _hasTarget = found;
            if (found)
            {
                _targetAnchor = point;
                _targetYaw = yaw;
            }

            // A missing root, or a blueprint other than the one the ghosts were built for, starts
            // a fresh preview.
            if (_previewRoot == null || !object.ReferenceEquals(_previewFor, _loaded)) StartPreview();
            if (_previewRoot == null) return;

            if (_previewBuilt < _previewLimit)
            {
                // While ghosts are still being built the root sits at the target, or at the
                // player when there is none.
                var holdAt = found ? point : player.transform.position;
                _previewRoot.transform.SetPositionAndRotation(holdAt, UnityEngine.Quaternion.Euler(0f, yaw, 0f));
                _previewRoot.SetActive(true);
                BuildGhosts();
            }

            // Ghosts built without a target are hidden again right after, so the root is not left
            // showing at the player's position.
            if (!found)
            {
                if (_previewRoot != null) _previewRoot.SetActive(false);
                return;
            }

            if (_previewRoot == null) return;
            _previewRoot.transform.SetPositionAndRotation(point, UnityEngine.Quaternion.Euler(0f, yaw, 0f));
            if (!_previewRoot.activeSelf) _previewRoot.SetActive(true);
        }

        private static void StartPreview()
        {
            // Example: 800 pieces with a clamped preview limit of 300 give 300 ghosts, built 25 a
            // frame over 12 frames.
            DestroyPreview();
            _previewRoot = new UnityEngine.GameObject("PeldeBex.BlueprintPreview");
            _previewFor = _loaded;
            _previewBuilt = 0;
            _previewLimit = Math.Min(_loaded.Pieces.Count, BlueprintMath.ClampPreviewMax(_cfg.PreviewMaxPieces.Value));
        }

        private static void DestroyPreview()
        {
            // Setting _previewFor to null makes the next UpdatePreview start over; with nothing
            // built, this only resets the counters.
            foreach (var material in PreviewMaterials)
                if (material != null) UnityEngine.Object.Destroy(material);
            PreviewMaterials.Clear();
            if (_previewRoot != null) UnityEngine.Object.Destroy(_previewRoot);
            _previewRoot = null;
            _previewFor = null;
            _previewBuilt = 0;
            _previewLimit = 0;
        }

        private static void BuildGhosts()
        {
            // Tries up to GhostsPerFrame pieces in list order. The counter advances even when a
            // ghost fails, so that piece is passed over for good rather than retried every frame.
            int made = 0;
            while (_previewBuilt < _previewLimit && made < GhostsPerFrame && _previewRoot != null)
            {
                var source = _loaded.Pieces[_previewBuilt++];
                made++;
                // A failed piece is not a broken preview, and returning would leave the rest forever.
                if (!BuildGhost(source) && _previewBroken) return;
            }
        }

        private static bool BuildGhost(BlueprintPiece source)
        {
            // Makes a non-networked copy of the piece's prefab under the root. Returns false when
            // the prefab is missing or is not a piece, or when the copy fails to be made or
            // finished. Sets _previewBroken when a copy still comes out networked.
            var scene = ZNetScene.instance;
            if (scene == null) return false;

            var prefab = scene.GetPrefab(source.Prefab);
            if (prefab == null || prefab.GetComponent<Piece>() == null) return false;

            // Terrain changes and network setup are off while the copy is made, so making it
            // cannot change the world.
            var modifier = prefab.GetComponentInChildren<TerrainModifier>();
            bool modifierWasOn = false;
            // The prefab's own modifier is switched off and restored in the finally block, so the
            // prefab ends as it was whether or not the copy succeeds.
            if (modifier != null) { modifierWasOn = modifier.enabled; modifier.enabled = false; }

            UnityEngine.GameObject ghost = null;
            // Both static flags are turned back off in finally, including when Instantiate throws.
            TerrainOp.m_forceDisableTerrainOps = true;
            ZNetView.m_forceDisableInit = true;
            try { ghost = UnityEngine.Object.Instantiate(prefab, _previewRoot.transform); }
            catch (Exception ex)
            {
                Log.Warning("Could not make a preview of " + source.Prefab + ": " + ex.Message);
                return false;
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                TerrainOp.m_forceDisableTerrainOps = false;
                if (modifier != null) modifier.enabled = modifierWasOn;
            }

            // A copy that still came out networked is a real object: remove it and turn the
            // preview off.
            foreach (var view in ghost.GetComponentsInChildren<ZNetView>(true))
            {
                if (view != null && view.IsValid())
                {
                    Log.Error("A preview of " + source.Prefab + " came out as a real object. It was removed and the preview is off.");
                    scene.Destroy(view.gameObject);
                    DestroyPreview();
                    _previewBroken = true;
                    return false;
                }
            }

            try { MakeGhost(ghost, prefab, source); return true; }
            catch (Exception ex)
            {
                Log.Warning("Could not finish the preview of " + source.Prefab + ": " + ex.Message);
                // A ghost that fails halfway is destroyed, so no half-stripped object stays under
                // the root.
                UnityEngine.Object.Destroy(ghost);
                return false;
            }
        }

        private static void MakeGhost(UnityEngine.GameObject ghost, UnityEngine.GameObject prefab, BlueprintPiece source)
        {
            // Strip everything that could act in the world, then make it look like a ghost.
            foreach (var joint in ghost.GetComponentsInChildren<UnityEngine.Joint>(true)) UnityEngine.Object.Destroy(joint);
            foreach (var body in ghost.GetComponentsInChildren<UnityEngine.Rigidbody>(true)) UnityEngine.Object.Destroy(body);
            foreach (var field in ghost.GetComponentsInChildren<UnityEngine.ParticleSystemForceField>(true)) UnityEngine.Object.Destroy(field);
            foreach (var demister in ghost.GetComponentsInChildren<Demister>(true)) UnityEngine.Object.Destroy(demister);
            foreach (var modifier in ghost.GetComponentsInChildren<TerrainModifier>(true)) UnityEngine.Object.Destroy(modifier);
            foreach (var guide in ghost.GetComponentsInChildren<GuidePoint>(true)) UnityEngine.Object.Destroy(guide);
            foreach (var lod in ghost.GetComponentsInChildren<LightLod>(true)) UnityEngine.Object.Destroy(lod);
            foreach (var flicker in ghost.GetComponentsInChildren<LightFlicker>(true)) UnityEngine.Object.Destroy(flicker);
            foreach (var light in ghost.GetComponentsInChildren<UnityEngine.Light>(true)) UnityEngine.Object.Destroy(light);
            foreach (var spawner in ghost.GetComponentsInChildren<WispSpawner>(true)) UnityEngine.Object.Destroy(spawner);
            foreach (var audio in ghost.GetComponentsInChildren<UnityEngine.AudioSource>(true)) audio.enabled = false;
            foreach (var effect in ghost.GetComponentsInChildren<UnityEngine.ParticleSystem>(true)) effect.gameObject.SetActive(false);
            foreach (var collider in ghost.GetComponentsInChildren<UnityEngine.Collider>(true)) collider.enabled = false;
            foreach (var behaviour in ghost.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true)) behaviour.enabled = false;

            var layer = UnityEngine.LayerMask.NameToLayer("ghost");
            foreach (var t in ghost.GetComponentsInChildren<UnityEngine.Transform>(true)) t.gameObject.layer = layer;
            var ghostOnly = ghost.transform.Find("_GhostOnly");
            // A child named _GhostOnly, when the prefab has one, is switched on for the preview.
            if (ghostOnly != null) ghostOnly.gameObject.SetActive(true);
            ghost.name = source.Prefab;
            // Position and rotation are local to the root, so moving the root moves the whole
            // blueprint as one; the rotation is normalized first.
            ghost.transform.localPosition = ToUnity(source.Position);
            ghost.transform.localRotation = ToUnity(BlueprintMath.Normalize(source.Rotation));
            ghost.transform.localScale = prefab.transform.localScale;

            foreach (var renderer in ghost.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                // Only mesh and skinned mesh renderers that have a material are changed; others
                // keep the prefab's materials.
                if (!(renderer is UnityEngine.MeshRenderer) && !(renderer is UnityEngine.SkinnedMeshRenderer)) continue;
                if (renderer.sharedMaterial == null) continue;
                // The array is a copy, so changes reach the renderer only through the assignment
                // below, and the prefab's shared materials stay untouched.
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;
                    var copy = new UnityEngine.Material(materials[i]);
                    if (copy.HasProperty("_ValueNoise")) copy.SetFloat("_ValueNoise", 0f);
                    if (copy.HasProperty("_TriplanarLocalPos")) copy.SetFloat("_TriplanarLocalPos", 1f);
                    // Each copy is recorded before use, so DestroyPreview can free it.
                    PreviewMaterials.Add(copy);
                    materials[i] = copy;
                }
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // ----------------------------------------------------------------
        // Placing
        // ----------------------------------------------------------------

        public static bool PlaceAt(Player player, UnityEngine.Vector3 anchor, float yawDegrees)
        {
            // Plans the loaded blueprint at the anchor and yaw, refuses when anything is missing,
            // then starts the placing coroutine. Every refusal reports why and returns false; true
            // only means placing has begun.
            if (_loaded == null) { Report("No blueprint is loaded. Use 'bp load <name>'.", player); return false; }
            if (_placing) { Report("Still placing the last blueprint.", player); return false; }
            if (player == null || player != Player.m_localPlayer || player.IsDead()) { Report("You cannot place a blueprint now.", player); return false; }
            if (ZNetScene.instance == null || ZoneSystem.instance == null || Plugin.Instance == null) { Report("You cannot place a blueprint now.", player); return false; }
            if (_cfg == null) return false;

            var plan = new List<Planned>();
            // Plan fills plan with the pieces it keeps, already bottom up, and returns how many it
            // dropped.
            int skipped = Plan(player, _loaded, ToBp(anchor), yawDegrees, plan);

            LastPlaced = 0;
            LastSkipped = skipped;
            if (plan.Count == 0) { Report("Nothing to place: all " + Plural(_loaded.Pieces.Count) + " were skipped.", player); return false; }

            // The full cost is checked before anything is placed.
            var inventory = player.GetInventory();
            // Costs of all planned pieces are summed per item and compared with what the inventory
            // holds, so nothing is placed unless everything can be paid.
            var missing = BlueprintMath.Missing(BlueprintMath.SumCost(plan.SelectMany(p => p.Cost)), item => inventory.CountItems(item));
            if (missing.Count > 0)
            {
                Report("Missing materials: " + BlueprintMath.Describe(missing, 4, DisplayName), player);
                return false;
            }

            var tool = player.GetRightItem();
            // Only with a tool in hand in build mode does placing cost stamina, wear the tool and
            // play the swing. Otherwise the coroutine gets a null tool and skips all three.
            bool withHammer = tool != null && player.InPlaceMode();
            if (withHammer)
            {
                if (tool.m_shared.m_useDurability && tool.m_durability <= 0f) { Report("Your build tool is broken. Repair it to place a blueprint.", player); return false; }
                // One swing's stamina up front; the loop below pauses when stamina runs short.
                if (!player.HaveStamina(tool.m_shared.m_attack.m_attackStamina))
                {
                    if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                    Report("Not enough stamina.", player);
                    return false;
                }
                // The swing plays once for the whole blueprint.
                player.FaceLookDirection();
                player.m_zanim.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
            }

            // Set before the coroutine starts and cleared only in its finally block.
            _placing = true;
            Plugin.Instance.StartCoroutine(PlaceRoutine(player, plan, skipped, withHammer ? tool : null));
            return true;
        }

        private static IEnumerator PlaceRoutine(Player player, List<Planned> plan, int skipped, ItemDrop.ItemData tool)
        {
            // Places the plan in order, up to perFrame pieces a frame. Each piece's cost is
            // checked against the inventory just before placing and removed just after. The run
            // stops on death, a lost or broken tool, or missing materials, and the finally block
            // reports the totals and clears the placing flags.
            int placed = 0;
            int failed = 0;
            string stopped = null;
            try
            {
                int perFrame = BlueprintMath.ClampPerFrame(_cfg.PlacePiecesPerFrame.Value);
                bool durability = tool != null && tool.m_shared.m_useDurability;
                float staminaNeeded = tool != null ? tool.m_shared.m_attack.m_attackStamina : 0f;
                var inventory = player.GetInventory();
                Func<string, int> have = name => inventory.CountItems(name);
                bool pauseShown = false;

                int next = 0;
                while (next < plan.Count && stopped == null)
                {
                    // Checked once a frame, before each batch.
                    if (player == null || player != Player.m_localPlayer || player.IsDead()) { stopped = "you can no longer build"; break; }
                    if (tool != null && !inventory.ContainsItem(tool)) { stopped = "the build tool left your inventory"; break; }

                    for (int n = 0; n < perFrame && next < plan.Count; n++)
                    {
                        // Short stamina ends the batch, and the loop yields frame by frame until
                        // stamina returns. The flash fires each time a pause begins, and the
                        // message only for the first pause in this run.
                        if (tool != null && !player.HaveStamina(staminaNeeded))
                        {
                            if (_pausedForStamina) break;
                            _pausedForStamina = true;
                            if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                            if (pauseShown) break;
                            pauseShown = true;
                            Report("Placing paused: waiting for stamina", player);
                            break;
                        }
                        _pausedForStamina = false;

                        var piece = plan[next];
                        // Example: a piece needing 4 wood with only 3 in the inventory stops the
                        // run here, before that piece is placed.
                        if (BlueprintMath.FirstShort(piece.Cost, have) >= 0) { stopped = "materials ran out"; break; }
                        // The index advances before placing, so a piece whose placement throws is
                        // counted as failed and not retried. It costs nothing, since the catch
                        // skips the removal below.
                        next++;

                        // The player's place rotation is kept across the call.
                        int saved = player.m_placeRotation;
                        try { player.PlacePiece(piece.Prefab, piece.Position, piece.Rotation, false, piece.Cheated); }
                        catch (Exception ex) { failed++; Log.Warning("Could not place " + piece.Prefab.name + ": " + ex); continue; }
                        finally { player.m_placeRotation = saved; }

                        foreach (var cost in piece.Cost) inventory.RemoveItem(cost.Key, cost.Value);
                        placed++;

                        if (tool != null)
                        {
                            // Each placed piece costs the game's build stamina for this player.
                            player.UseStamina(player.GetBuildStamina());
                            if (durability)
                            {
                                // Wear never takes durability below zero.
                                tool.m_durability = UnityEngine.Mathf.Max(0f, tool.m_durability - player.GetPlaceDurability(tool) * Game.m_durabilityRate);
                                // Example: durability 1, wear 0.5 and rate 1 leave 0.5, then 0,
                                // which ends the run with the tool broken.
                                if (tool.m_durability <= 0f) { tool.m_durability = 0f; stopped = "your build tool broke"; break; }
                            }
                        }
                    }
                    yield return null;
                }
            }
            finally
            {
                // Runs however the loop ends, including by an exception, so a thrown error does
                // not leave _placing set.
                _placing = false;
                _pausedForStamina = false;
                LastPlaced = placed;
                LastSkipped = skipped;
                // Example: 40 placed, 3 skipped and 1 failed, stopped for materials, reads "Placed
                // 40 pieces, skipped 3, failed 1 (stopped: materials ran out)".
                string result = "Placed " + Plural(placed) + (skipped > 0 ? ", skipped " + skipped : "");
                if (failed > 0) result += ", failed " + failed;
                if (stopped != null) result += " (stopped: " + stopped + ")";
                Report(result, Player.m_localPlayer);
            }
        }

        private static int Plan(Player player, Blueprint blueprint, BpVec anchor, float yawDegrees, List<Planned> plan)
        {
            // Turns each blueprint piece into a world pose and a cost, and returns the skip count.
            // A piece is skipped when its prefab is missing, it is unknown to the player, its DLC
            // is not installed or its crafting station is out of reach. It is also skipped when it
            // lands in a no-build location or in a ward the player cannot use.
            int skipped = 0;
            var scene = ZNetScene.instance;
            // With the no-cost cheat on nothing is charged.
            bool cheat = player.NoCostCheat();
            var station = player.GetCurrentCraftingStation();
            var inventory = player.GetInventory();
            var planned = new List<Planned>(blueprint.Pieces.Count);

            foreach (var piece in blueprint.Pieces)
            {
                var prefab = scene.GetPrefab(piece.Prefab);
                var placement = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (placement == null || !IsKnown(player, placement) || !DlcOwned(placement) || !StationAllows(player, placement))
                { skipped++; continue; }

                // The stored local pose is turned by the yaw around the anchor into world space.
                var pose = BlueprintMath.ToWorld(anchor, yawDegrees, piece.Position, piece.Rotation);
                var world = ToUnity(pose.Position);

                // Skipped in no-build locations and in wards the player has no access to.
                var area = placement.GetComponent<PrivateArea>();
                float privateRadius = area != null ? area.m_radius : 0f;
                // A piece that is itself a ward is checked with its own radius.
                if (Location.IsInsideNoBuildLocation(world) || !PrivateArea.CheckAccess(world, privateRadius, false, area != null))
                { skipped++; continue; }

                var cost = new List<KeyValuePair<string, int>>();
                // A world with the piece's free-build global key set also charges nothing, leaving
                // the cost list empty.
                if (!cheat && !ZoneSystem.instance.GetGlobalKey(placement.FreeBuildKey()))
                    foreach (var line in Requirements(placement, station)) BlueprintMath.AddLine(cost, line.Key, line.Value);

                // The piece counts as cheated when its resources are cheated items in the
                // inventory or the cost cheat is on, unless cheat checks are bypassed; PlacePiece
                // receives that flag.
                planned.Add(new Planned
                {
                    Prefab = placement,
                    Position = world,
                    Rotation = ToUnity(pose.Rotation),
                    Cost = cost,
                    Cheated = (inventory.ItemCheated(placement.m_resources) || cheat) && !PlayerProfile.s_bypassCheatChecks,
                });
            }

            // Bottom up whatever order the file holds, so hand-written and shared blueprints
            // place like saved ones.
            foreach (int index in BlueprintMath.BottomToTop(planned.Select(c => ToBp(c.Position)).ToList())) plan.Add(planned[index]);
            return skipped;
        }

        // Only the requirements that match whether the station is an upgrader; with no
        // station, the non-upgrader ones.
        private static IEnumerable<KeyValuePair<string, int>> Requirements(Piece piece, CraftingStation station)
        {
            // Example: at an upgrader station only upgrader resources are charged. Amounts come
            // from GetAmount(0), and a zero amount adds no line.
            foreach (var resource in piece.m_resources)
            {
                if (resource.m_resItem == null) continue;
                bool upgrades = station != null && station.m_upgrader;
                if (resource.m_upgraderResource != upgrades) continue;
                int amount = resource.GetAmount(0);
                if (amount > 0) yield return new KeyValuePair<string, int>(resource.m_resItem.m_itemData.m_shared.m_name, amount);
            }
        }

        private static bool IsKnown(Player player, Piece piece)
        {
            // Known when the cost cheat is on, the recipe is known, or the world has all pieces
            // unlocked.
            return player.NoCostCheat() || player.IsRecipeKnown(piece.m_name) || ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllPiecesUnlocked);
        }

        private static bool DlcOwned(Piece piece)
        {
            // An empty DLC name means the piece needs none.
            return piece.m_dlc.Length == 0 || (DLCMan.instance != null && DLCMan.instance.IsDLCInstalled(piece.m_dlc));
        }

        private static bool StationAllows(Player player, Piece piece)
        {
            // No station is needed with placement cost disabled, for a piece without a station,
            // with a matching build station in range of the player, or in a world without
            // workbench requirements.
            if (player.PlacementCostDisabled) return true;
            if (piece.m_craftingStation == null) return true;
            if (CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position) != null) return true;
            return ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
        }

        // Off the piece prefabs, so it holds for a load made when nothing is known yet.
        private static string CostSummary(Blueprint blueprint)
        {
            // Without a scene it returns an empty string and Load leaves the cost out. Prefabs
            // that cannot be found add nothing.
            var scene = ZNetScene.instance;
            if (scene == null) return "";
            var raw = new List<KeyValuePair<string, int>>();
            foreach (var piece in blueprint.Pieces)
            {
                var prefab = scene.GetPrefab(piece.Prefab);
                var placement = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (placement != null) raw.AddRange(Requirements(placement, null));
            }
            var total = BlueprintMath.Ordered(BlueprintMath.SumCost(raw));
            return BlueprintMath.Describe(total, total.Count, DisplayName);
        }

        private static string DisplayName(string token)
        {
            // Item names are localization tokens; without a localization instance the token itself
            // is shown.
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        /// <summary>
        /// These converters copy components between the engine's vectors and quaternions and the
        /// blueprint's own types as they are, in x, y, z, w order.
        /// </summary>
        private static BpVec ToBp(UnityEngine.Vector3 v) { return new BpVec(v.x, v.y, v.z); }
        private static BpQuat ToBp(UnityEngine.Quaternion q) { return new BpQuat(q.x, q.y, q.z, q.w); }
        private static UnityEngine.Vector3 ToUnity(BpVec v) { return new UnityEngine.Vector3(v.X, v.Y, v.Z); }
        private static UnityEngine.Quaternion ToUnity(BpQuat q) { return new UnityEngine.Quaternion(q.X, q.Y, q.Z, q.W); }

        /// <summary>
        /// One planned placement: the piece prefab, its world pose, its cost summed per item name,
        /// and the cheat flag passed to PlacePiece.
        /// </summary>
        private sealed class Planned
        {
            public Piece Prefab;
            public UnityEngine.Vector3 Position;
            public UnityEngine.Quaternion Rotation;
            /// <summary>
            /// Empty when nothing is charged for this piece.
            /// </summary>
            public List<KeyValuePair<string, int>> Cost;
            public bool Cheated;
        }

    }
}
