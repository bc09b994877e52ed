/*
 * Drives the blueprint jobs end to end by typing the same text commands a player would and then
 * checking the console lines, BlueprintControl's state, the preview root and the pieces in the
 * world. Every test but the last builds its own World through NewWorld and sends commands with
 * Run. Placed separates the player's pieces from the world's own. The last test instead starts the
 * example host as a child process and reads what it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PeldeBex.Blueprints;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The mod and the stand-ins keep their state in statics, as the game does: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The jobs, driven through the plug-in and the console as a player drives them in the example host.
public class JobTests
{
    private static World NewWorld(params string[] lines)
    {
        var world = new World(Path.Combine(Path.GetTempPath(), "bp-tests", Guid.NewGuid().ToString("N")));
        Run(world, "bp clear");
        Run(world, lines);
        return world;
    }

    private static void Run(World world, params string[] lines)
    {
        foreach (var line in lines) world.Run(line);
    }

    /// <summary>
    /// The workbench the world starts with is left out. Callers find the new pieces by skipping a
    /// count they took beforehand.
    /// </summary>
    private static Piece[] Placed() => Object.FindObjectsOfType<Piece>().Where(p => p.IsPlacedByPlayer()).ToArray();

    [Fact]
    public void StartRegistersTheBpCommandThatAnswersWithTheUsage()
    {
        // A bare 'bp' and an unknown subcommand both answer with the same usage line.
        var world = NewWorld("bp", "bp nonsense");
        Assert.Equal(new[] { "Blueprint cleared", "Usage: bp save <name> [radius] | bp list | bp load <name> | bp clear | bp delete <name>",
            "Usage: bp save <name> [radius] | bp list | bp load <name> | bp clear | bp delete <name>" }, world.Console.m_lines);
    }

    [Fact]
    public void SaveListLoadAndDeleteThroughTheConsole()
    {
        // The second save of hut replaces the first and now takes in the wall. The stone floor at
        // (30, 0, 30) lies outside the radius 8 given to the save.
        var world = NewWorld("build wood_floor 0 0 2", "build stone_floor 30 0 30", "bp save hut 8", "build wood_wall 0 1 3 90", "bp save hut 8");
        string file = Path.Combine(BlueprintControl.Folder, "hut.blueprint");
        // Not the far stone floor, nor the world's workbench that the player did not build.
        Assert.Equal(new[] { "wood_floor", "wood_wall" }, BlueprintFormat.Parse(File.ReadAllText(file)).Blueprint.Pieces.Select(p => p.Prefab));

        File.WriteAllText(Path.Combine(BlueprintControl.Folder, "spoiled.blueprint"), "not a blueprint\n");
        // Console lines so far: 0 from the clear, 1 and 2 from the saves, 3 from the load, 4 and 5
        // from the list, and 6 from the failed load. The next batch therefore starts at 7.
        Run(world, "bp load hut", "bp list", "bp load spoiled");
        Assert.Equal("Loaded hut: 2 pieces. Cost: 4 Wood", world.Console.m_lines[3]);
        Assert.Equal(new[] { "hut: 2 pieces (loaded)", "spoiled: unreadable", "Could not load spoiled: it is not a blueprint file" }, world.Console.m_lines.Skip(4));

        // Only the first delete succeeds. '../x' breaks the name rule, nothere has no file, 'abc'
        // is no radius, and hut is already gone.
        Run(world, "bp delete hut", "bp save ../x", "bp load nothere", "bp save hut abc", "bp delete hut");
        Assert.False(File.Exists(file));
        Assert.Null(BlueprintControl.Loaded);
        Assert.Equal(new[] { "Deleted hut", "A blueprint name can use only the letters A-Z and a-z, digits, - and _.", "No blueprint named nothere. Use 'bp list' to see them.",
            "The radius 'abc' is not a number.", "No blueprint named hut." }, world.Console.m_lines.Skip(7));
    }

    [Fact]
    public void PreviewBuildsGhostsFollowsTheAimAndHidesOutsideBuildMode()
    {
        var world = NewWorld();
        // Thirty floors make five rows of six, each row 0.1 higher than the one before, so the
        // lowest row sits at y 0.
        for (int i = 0; i < 30; i++) Run(world, FormattableString.Invariant($"build wood_floor {i % 6} {i / 6 * 0.1f} {i / 6}"));
        Run(world, "bp save big 8", "buildmode on", "aim 20 0 20", "rotate 4", "bp load big");
        // Right after the load only 25 ghosts exist, and the next command brings the count to all
        // 30.
        Assert.Equal(25, World.Preview.childCount);
        Run(world, "aim 21 0 20");
        var root = World.Preview;
        Assert.Equal(30, root.childCount);
        Assert.True(root.gameObject.activeSelf);
        Assert.Equal(new Vector3(21, 0, 20).ToString(), root.position.ToString());
        Assert.Equal(Quaternion.Euler(0, 90, 0).ToString(), root.rotation.ToString());
        // Lowest first: the first ghost is from the bottom row.
        Assert.Equal(0f, root.GetChild(0).localPosition.y);

        // Losing the aim hides the preview, and so does leaving build mode while an aim is set.
        // Turning build mode back on shows the same root again.
        Run(world, "aim none");
        Assert.False(root.gameObject.activeSelf);
        Run(world, "aim 0 0 0", "buildmode off");
        Assert.False(root.gameObject.activeSelf);
        Run(world, "buildmode on", "bp save again 8");
        Assert.Same(root, World.Preview);
        Assert.True(root.gameObject.activeSelf);
        // The ghosts stand on the saved pieces, yet only the 30 real ones are saved.
        Assert.Equal("Saved again: 30 pieces", BlueprintControl.LastMessage);
        Assert.Equal(1f, ZNetScene.instance.GetPrefab("wood_floor").GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_ValueNoise"));

        Run(world, "bp clear");
        Assert.Null(World.Preview);
    }

    [Fact]
    public void PlaceKeyBuildsTheBlueprintTurnedAtTheAimPoint()
    {
        // The hut's x runs from 0 to 2, its z from 2 to 3, and its lowest y is 0, so the anchor is
        // (1, 0, 2.5). The floor at (0, 0, 2) lies at (-1, 0, -0.5) from it. The quarter turn maps
        // (x, z) to (z, -x), giving (-0.5, 0, 1), and adding the aim (10, 5, 10) gives (9.5, 5,
        // 11).
        var world = NewWorld("build wood_floor 0 0 2", "build wood_floor 2 0 2", "build wood_wall 0 1 3 90", "bp save hut 8", "bp load hut",
            "buildmode on", "aim 10 5 10", "rotate 4");
        int before = Placed().Length;
        Run(world, "press B", "wait 3");
        var placed = Placed().Skip(before).Select(p => p.name + " " + p.transform.position + " " + p.transform.rotation);
        // The wall was saved at a yaw of 90 and is turned a further 90. It ends at 180, which is
        // the quaternion (0, 1, 0, 0).
        Assert.Equal(new[] { "wood_floor(Clone) (9.5, 5, 11) (0, 0.707, 0, 0.707)", "wood_floor(Clone) (9.5, 5, 9) (0, 0.707, 0, 0.707)",
            "wood_wall(Clone) (10.5, 6, 11) (0, 1, 0, 0)" }, placed);
        Assert.Equal("Placed 3 pieces", BlueprintControl.LastMessage);
        Assert.Equal(34, world.Player.m_inventory.CountItems("$item_wood"));
        Assert.Equal(97f, world.Hammer.m_durability);
        Assert.True(world.Player.m_stamina < 100f);
    }

    [Fact]
    public void PlaceChecksTheFullCostFirstAndSkipsWhatThePlayerCannotBuild()
    {
        // The whole cost is checked before any piece goes down. The four stone floors need 4 Stone
        // that the player does not have, so the message names only that.
        var world = NewWorld("build wood_floor 0 0 2", "build guard_stone 2 0 2", "build stone_floor 0 1 0", "build stone_floor 0 2 0",
            "build stone_floor 0 3 0", "build stone_floor 0 4 0", "bp save mixed 8", "bp load mixed", "buildmode on", "aim 30 0 30", "press B", "wait 2");
        int before = Placed().Length;
        Assert.Equal("Missing materials: 4 Stone", BlueprintControl.LastMessage);

        // Far from the workbench, the wood floor is skipped; the ward's recipe is not known.
        Run(world, "pickup stone 4", "move 200 0 200", "aim 200 0 205", "press B", "wait 2");
        // Of the six saved pieces, four are placed and two are skipped, and exactly the 4 Stone
        // picked up are spent.
        Assert.Equal("Placed 4 pieces, skipped 2", BlueprintControl.LastMessage);
        Assert.Equal(new[] { "stone_floor(Clone)" }, Placed().Skip(before).Select(p => p.name).Distinct());
        Assert.Equal(0, world.Player.m_inventory.CountItems("$item_stone"));
    }

    [Fact]
    public void ThreeTickFaultsWithinTenSecondsTurnThePreviewAndKeyOff()
    {
        string dir = Path.Combine(Path.GetTempPath(), "bp-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The whole script goes to the host's standard input at once. Closing input lets the host
        // run out of commands and exit, and ReadToEnd waits for that.
        var host = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
        { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
        // Without the HUD each tick fails; faults 11 s apart do not add up, three in 0.2 s do.
        host.StandardInput.Write(string.Join("\n", "build wood_floor 0 0 2", "bp save a", "bp load a", "buildmode on", "aim 5 0 5",
            "hud off", "hud on", "wait 110", "hud off", "hud on", "wait 110", "hud off", "hud on", "print",
            "hud off", "wait 2", "hud on", "press B", "wait 2", "print") + "\n");
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();

        int spread = output.IndexOf("[world] preview shown"), off = output.IndexOf("repeated errors");
        Assert.True(spread > 0 && off > spread, output);
        // Splitting on the failure text and counting the pieces gives its number of occurrences,
        // which must be exactly three. So the 'hud off' after the shutdown causes no fourth
        // failure, and the later key press places nothing.
        Assert.Equal(3, output.Split("Blueprint tick failed").Length - 1);
        Assert.Contains("[world] no preview", output.Substring(off));
        Assert.DoesNotContain("Placed", output);
    }
}
