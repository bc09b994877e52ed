/*
 * Checks the rules the jobs rest on, with no world involved, by calling BlueprintFormat and
 * BlueprintMath directly. Each test uses small hand-made inputs whose expected results can be
 * worked out by hand. The areas covered are the blueprint text format and its refusals, names,
 * anchor and yaw math, ordering, costs and setting clamps.
 */
using System.Collections.Generic;
using System.Linq;
using PeldeBex.Blueprints;
using Xunit;

// The rules that the jobs rest on: the blueprint file, names, geometry, costs and limits.
public class RuleTests
{
    /// <summary>
    /// Ends with 'pieces ' so that each test case appends its own count.
    /// </summary>
    private const string Header = "PeldeBex.Blueprint\nversion 1\npieces ";

    [Fact]
    public void FileRoundTripKeepsEveryFloatAndTheHeaderCount()
    {
        // The values are ones a loose float format would lose: -1e-7, float.MaxValue,
        // float.Epsilon, -0, 1/3 and a non-ASCII prefab name.
        var pieces = new List<BlueprintPiece>
        {
            new BlueprintPiece("wood_floor", new BpVec(0.1f, -1e-7f, 123456.79f), new BpQuat(0f, 0.70710677f, 0f, 0.70710677f)),
            new BlueprintPiece("Ωpiece", new BpVec(float.MaxValue, float.Epsilon, -0f), new BpQuat(1f / 3f, 0f, 0f, 1f)),
        };
        string text = BlueprintFormat.Serialize(new Blueprint("hut", pieces));
        var back = BlueprintFormat.Parse(text);

        Assert.True(back.Ok, back.Error);
        Assert.Equal(pieces.Select(p => (p.Prefab, p.Position, p.Rotation)), back.Blueprint.Pieces.Select(p => (p.Prefab, p.Position, p.Rotation)));
        // The first three lines alone are enough for ParseHeader, which reports no error and the
        // count 2.
        Assert.Null(BlueprintFormat.ParseHeader(text.Split('\n').Take(3).ToList(), out _, out int count));
        Assert.Equal(2, count);
    }

    /// <summary>
    /// Fields are split on spaces only, so a tab stays inside the prefab name. '1,5' and 'Infinity'
    /// each form one field, yet neither is taken as a finite number.
    /// </summary>
    [Theory]
    [InlineData("not a blueprint\nversion 1\npieces 0\n", "it is not a blueprint file")]
    [InlineData("PeldeBex.Blueprint\nversion 2\npieces 0\n", "its version is not one this mod reads")]
    [InlineData(Header + "-1\n", "its piece count does not read")]
    [InlineData(Header + "2\nwood 0 0 0 0 0 0 1\n", "the header says 2 pieces but 1 follow")]
    [InlineData(Header + "1\nwood 0 0 0 0 0 1\n", "piece line 1: has 7 fields, not 8")]
    [InlineData(Header + "1\nwood 0 0 1,5 0 0 0 1\n", "piece line 1: '1,5' is not a finite number")]
    [InlineData(Header + "1\nwood 0 Infinity 0 0 0 0 1\n", "piece line 1: 'Infinity' is not a finite number")]
    [InlineData(Header + "1\nwo\tod 0 0 0 0 0 0 1\n", "piece line 1: the prefab name 'wo\tod' has a space or control character")]
    public void ParseRefusesWithAReason(string text, string error)
    {
        var parsed = BlueprintFormat.Parse(text);
        Assert.False(parsed.Ok);
        Assert.Equal(error, parsed.Error);
    }

    /// <summary>
    /// The last name is 65 characters long, and 'con' is a reserved device name on Windows. Both
    /// checks must agree on every case.
    /// </summary>
    [Theory]
    [InlineData("My_hut-2", true)]
    [InlineData("", false)]
    [InlineData("../x", false)]
    [InlineData("two words", false)]
    [InlineData("hut.v2", false)]
    [InlineData("con", false)]
    [InlineData("a123456789a123456789a123456789a123456789a123456789a123456789abcde", false)]
    public void NamesAreOneConsoleWordSafeAsAFileName(string name, bool good)
    {
        Assert.Equal(good, BlueprintFormat.NameProblem(name) == null);
        Assert.Equal(good, BlueprintFormat.IsValidName(name));
    }

    [Fact]
    public void SavedPoseComesBackAtTheAnchorAndTurnsAboutItWithTheYaw()
    {
        // x 2 lies midway between 0 and 4, y 1 is the lowest value, and z 0 lies midway between -2
        // and 2.
        var anchor = BlueprintMath.AnchorFrom(new[] { new BpVec(0, 3, 0), new BpVec(4, 1, 2), new BpVec(2, 5, -2) });
        Assert.Equal(new BpVec(2, 1, 0), anchor);

        // The stored rotation (0, 0, 0, 2) comes back as (0, 0, 0, 1), so rotations end up
        // normalized.
        var relative = BlueprintMath.ToRelative(anchor, new BpVec(3, 2, 0), new BpQuat(0, 0, 0, 2));
        var same = BlueprintMath.ToWorld(anchor, 0, relative.Position, relative.Rotation);
        Assert.Equal(new BpVec(3, 2, 0), same.Position);
        Assert.Equal(new BpQuat(0, 0, 0, 1), same.Rotation);

        // A quarter turn takes +X to -Z about the anchor, and turns the piece with it.
        var turned = BlueprintMath.ToWorld(anchor, 90, relative.Position, relative.Rotation);
        Assert.Equal((2f, 2f, -1f), (turned.Position.X, turned.Position.Y, turned.Position.Z), new Near());
        Assert.Equal((0f, 0.70710677f, 0.70710677f), (turned.Rotation.X, turned.Rotation.Y, turned.Rotation.W), new Near());
        Assert.Equal(new BpQuat(0, 0, 0, 1), BlueprintMath.Normalize(new BpQuat(0, 0, 0, 0)));
    }

    [Fact]
    public void BottomToTopKeepsTiesInOrder()
    {
        // The y values 2, 0, 1 and 0 sort to indices 1 and 3 (a tie, kept in input order), then 2,
        // then 0.
        Assert.Equal(new[] { 1, 3, 2, 0 }, BlueprintMath.BottomToTop(new[] { new BpVec(0, 2, 0), new BpVec(5, 0, 0), new BpVec(0, 1, 0), new BpVec(-5, 0, 0) }));
    }

    [Fact]
    public void CostsMergeAndTellWhatIsShort()
    {
        // Repeated items add up at the place where they first appear, so wood is 2 + 3 = 5.
        var cost = BlueprintMath.SumCost(new[] { Line("wood", 2), Line("stone", 6), Line("wood", 3), Line("resin", 6) });
        Assert.Equal(new[] { Line("wood", 5), Line("stone", 6), Line("resin", 6) }, cost);
        var have = new Dictionary<string, int> { ["wood"] = 5, ["stone"] = 1 };
        // Wood is covered and left out. Stone is short by 6 - 1 = 5 and resin by 6 - 0 = 6.
        // FirstShort gives the index in cost, here 1 for stone, or -1 when nothing is short.
        Assert.Equal(new[] { Line("stone", 5), Line("resin", 6) }, BlueprintMath.Missing(cost, item => have.GetValueOrDefault(item)));
        Assert.Equal(1, BlueprintMath.FirstShort(cost, item => have.GetValueOrDefault(item)));
        Assert.Equal(-1, BlueprintMath.FirstShort(cost, item => 6));
        // Ordered puts resin and stone ahead of wood. The limit 2 shows those two, and the
        // remaining item is counted as '1 more'.
        Assert.Equal("6 RESIN, 6 STONE and 1 more", BlueprintMath.Describe(BlueprintMath.Ordered(cost), 2, item => item.ToUpperInvariant()));
    }

    [Fact]
    public void ClampsKeepSettingsAtLeastOne()
    {
        // The radius is held between 1 and 64, and NaN becomes 1.
        Assert.Equal(new[] { 1f, 1f, 7.5f, 64f }, new[] { float.NaN, -3f, 7.5f, 1e9f }.Select(BlueprintMath.ClampRadius));
        Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { BlueprintMath.ClampCaptureMax(0), BlueprintMath.ClampPreviewMax(-5), BlueprintMath.ClampPerFrame(0), BlueprintMath.ClampPerFrame(1) });
    }

    private static KeyValuePair<string, int> Line(string item, int amount) => new KeyValuePair<string, int>(item, amount);

    private sealed class Near : IEqualityComparer<(float, float, float)>
    {
        /// <summary>
        /// The tolerance is 1e-5 per component. The constant hash sends every comparison to Equals.
        /// </summary>
        public bool Equals((float, float, float) a, (float, float, float) b) => System.Math.Abs(a.Item1 - b.Item1) < 1e-5 && System.Math.Abs(a.Item2 - b.Item2) < 1e-5 && System.Math.Abs(a.Item3 - b.Item3) < 1e-5;
        public int GetHashCode((float, float, float) v) => 0;
    }
}
