/*
 * Unit tests for pure helpers. Rules encodes and decodes the versioned prefab list and decides
 * which items stay and which prefabs the server allows. CheckedTransfer runs steps against
 * expected checkpoints and either rolls back or quarantines. NativeCraftingScope counts nested
 * entries, so suppression and release each happen once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdventureBackpackCompatibility;
using Xunit;

public sealed class RulesTests
{
    [Fact]
    public void EncodeSortsAndDeduplicatesAndDecodeReadsItBack()
    {
        string encoded = Rules.Encode(new[] { "Silver", "Iron", "Silver" });
        // Output is the v1 header followed by the ordinally sorted names, with duplicates dropped.
        Assert.Equal("v1\nIron\nSilver", encoded);
        // Decode's order is not asserted, so the result is sorted before comparing.
        Assert.Equal(new[] { "Iron", "Silver" }, Rules.Decode(encoded).OrderBy(x => x, StringComparer.Ordinal));
    }

    [Fact]
    public void DecodeRejectsAWholeMalformedList()
    {
        // Any bad part empties the whole result: a missing v1 header, a tab inside a name, or a
        // name of 257 characters.
        Assert.Empty(Rules.Decode("Iron\nSilver"));
        Assert.Empty(Rules.Decode("v1\nIron\nSil\tver"));
        Assert.Empty(Rules.Decode("v1\nIron\n" + new string('a', 257)));
    }

    [Fact]
    public void PrefabStripsTheCloneSuffix()
    {
        Assert.Equal("Wood", Rules.Prefab("Wood(Clone)"));
        Assert.Equal("Wood", Rules.Prefab("Wood"));
    }

    [Fact]
    public void KeepItemKeepsEquippedQuestBackpackAndProtectedItems()
    {
        // Any one of the three flags, or a last argument of 2, keeps the item; 0 and 1 alone do
        // not.
        Assert.True(Rules.KeepItem(true, false, false, 0));
        Assert.True(Rules.KeepItem(false, true, false, 0));
        Assert.True(Rules.KeepItem(false, false, true, 0));
        Assert.True(Rules.KeepItem(false, false, false, 2));
        Assert.False(Rules.KeepItem(false, false, false, 0));
        Assert.False(Rules.KeepItem(false, false, false, 1));
    }

    [Fact]
    public void ServerAllowsPrefabOnlyWhenReadySyncedAndOn()
    {
        var allowed = new HashSet<string> { "Iron" };
        // Iron(Clone) matches Iron because the suffix is stripped; setting any one of the three
        // flags false denies the prefab.
        Assert.True(Rules.ServerAllowsPrefab(true, true, true, "Iron(Clone)", allowed));
        Assert.False(Rules.ServerAllowsPrefab(false, true, true, "Iron", allowed));
        Assert.False(Rules.ServerAllowsPrefab(true, false, true, "Iron", allowed));
        Assert.False(Rules.ServerAllowsPrefab(true, true, false, "Iron", allowed));
    }
}

/// <summary>CheckedTransfer runs a plan of steps over a state read as lines, here one list of strings.</summary>
public sealed class CheckedTransferTests
{
    /// <summary>
    /// Every plan here starts from the single line start, its first checkpoint.
    /// </summary>
    string[] state = { "start" };
    bool recovered, quarantined;
    string[] Read() { return state.ToArray(); }
    void Run(Action step, params string[][] checkpoints)
    {
        // The recover callback resets the state to start and sets recovered, the quarantine
        // callback only records that it was called, and the remaining callback does nothing.
        CheckedTransfer.Run(new[] { step }, checkpoints, Read, () => { }, current => { recovered = true; state = new[] { "start" }; }, () => quarantined = true);
    }

    [Fact]
    public void APlanThatCompletesLeavesItsLastCheckpoint()
    {
        // One step needs two checkpoints, one for the state before it and one for the state after.
        Run(() => state = new[] { "moved" }, new[] { "start" }, new[] { "moved" });
        Assert.Equal(new[] { "moved" }, state);
        Assert.False(recovered);
    }

    [Fact]
    public void AFailedStepIsRolledBackToTheStart()
    {
        // The step reaches the planned state and then throws, so the run rolls back to start and
        // wraps the one step error in an AggregateException.
        var error = Assert.Throws<AggregateException>(() => Run(() => { state = new[] { "moved" }; throw new InvalidOperationException("step"); }, new[] { "start" }, new[] { "moved" }));
        Assert.Equal(new[] { "start" }, state);
        Assert.Single(error.InnerExceptions);
        Assert.Contains("original inventories verified", error.Message);
        Assert.False(quarantined);
    }

    [Fact]
    public void AnUnplannedStateIsKeptAndQuarantined()
    {
        // The step leaves a state that matches no checkpoint, so recovery is skipped, the state is
        // kept, quarantine is called and two inner errors are reported.
        var error = Assert.Throws<AggregateException>(() => Run(() => state = new[] { "changed elsewhere" }, new[] { "start" }, new[] { "moved" }));
        Assert.Equal(new[] { "changed elsewhere" }, state);
        Assert.False(recovered);
        Assert.True(quarantined);
        Assert.Equal(2, error.InnerExceptions.Count);
    }

    [Fact]
    public void APlanWhoseCheckpointsDoNotFitItsStepsIsRefused()
    {
        bool ran = false;
        // One step with only one checkpoint is rejected before the step runs.
        Assert.Throws<ArgumentException>(() => Run(() => ran = true, new[] { "start" }));
        Assert.False(ran);
        Assert.False(recovered);
    }
}

public sealed class NativeCraftingScopeTests
{
    int suppressed, released;
    readonly NativeCraftingScope scope;
    /// <summary>
    /// The counters record how often the suppress and release callbacks run.
    /// </summary>
    public NativeCraftingScopeTests() { scope = new NativeCraftingScope(() => suppressed++, () => released++); }

    [Fact]
    public void NestedEntriesSuppressOnceAndTheLastExitReleases()
    {
        // Two entries suppress once, and release waits for the second exit.
        scope.Enter(); scope.Enter();
        scope.Exit();
        Assert.Equal((1, 0), (suppressed, released));
        scope.Exit();
        Assert.Equal((1, 1), (suppressed, released));
    }

    [Fact]
    public void AnExitWithoutEnterChangesNothing()
    {
        // The unmatched exit is ignored, so the later entry still suppresses and nothing is
        // released.
        scope.Exit();
        scope.Enter();
        Assert.Equal((1, 0), (suppressed, released));
    }

    [Fact]
    public void ResetReleasesOnceWhenHeld()
    {
        // A reset with nothing held releases nothing; with two entries held it releases once, and
        // a second reset does nothing.
        scope.Reset();
        Assert.Equal(0, released);
        scope.Enter(); scope.Enter();
        scope.Reset(); scope.Reset();
        Assert.Equal(1, released);
    }
}
