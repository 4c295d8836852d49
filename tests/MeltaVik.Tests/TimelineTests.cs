/*
 * Exercises the timeline view model on small tracks built from clip lengths. The tests cover clip
 * placement, split with undo, trim and move limits, reordering, deletion, per-lane audio edits,
 * and mapping between track time and source time. Each test builds its own view model and sets
 * segment fields directly to make gaps or trims. It then checks what the view model reports. A
 * second class reaches the view's non-public ruler-scale builder by reflection and checks that its
 * steps rise in order.
 */
using MeltaVik.Models;
using MeltaVik.ViewModels;
using Xunit;

namespace MeltaVik.Tests;

public class TimelineTests
{
    private static ClipProject Source(string name, double seconds, int tracks = 1)
        => new() { FilePath = name, Duration = TimeSpan.FromSeconds(seconds), FrameRate = 30, AudioTrackCount = tracks };

    private static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    /// <summary>
    /// The first length becomes the initial Clip and each later length is appended through AddClip,
    /// so at least one length must be given.
    /// </summary>
    private static TimelineViewModel Track(params double[] lengths)
    {
        var vm = new TimelineViewModel { Clip = Source("a.mp4", lengths[0]) };
        foreach (var length in lengths.Skip(1)) vm.AddClip(Source($"{length}.mp4", length));
        return vm;
    }

    [Fact]
    public void AddedClipsLieEndToEnd()
    {
        var vm = Track(10, 5);

        // AddClip places the 5 s clip at the first clip's end, 10.
        Assert.Equal([0d, 10d], vm.Segments.Select(s => s.TrackPosition));
        Assert.Equal(15, vm.TrackDuration);
        Assert.Equal("00:00:00.000 / 00:00:15.000", vm.Timecode);
    }

    [Fact]
    public void SplitMakesTwoThatMeetAndUndoRestoresOne()
    {
        var vm = Track(10);
        var segment = vm.Segments[0];

        // The cut lands at source 4; the left segment is shortened in place and the new right part
        // is returned.
        var right = vm.SplitSegmentAt(segment, S(4), true);

        Assert.Equal(2, vm.Segments.Count);
        Assert.Equal(S(4), segment.SourceOut);
        Assert.Equal(S(4), right!.SourceIn);
        Assert.Equal(segment.TrackEnd, right.TrackPosition);
        // Both halves resolve to the same source object, so a split does not copy the source.
        Assert.Same(vm.GetSource(segment), vm.GetSource(right));

        Assert.True(vm.Undo());
        Assert.Same(segment, Assert.Single(vm.Segments));
        Assert.Equal(S(10), segment.SourceOut);
    }

    [Fact]
    public void TrimAndMoveRangesStopAtNeighboursAndSourceLimits()
    {
        var vm = Track(10, 5, 4);
        var (first, middle, last) = (vm.Segments[0], vm.Segments[1], vm.Segments[2]);
        first.SourceOut = S(8);                 // 0..8, gap to 10
        middle.SourceIn = S(1);
        middle.SourceOut = S(3);                // 10..12 showing source 1..3 of 5, gap to 15

        // Middle shows source 1..3 at track 10, so its start can reach source 0 at track 9 and its
        // end can reach source 5 at 10 + 4 = 14.
        Assert.Equal((9d, 14d), vm.GetNonOverlappingTrimRange(middle));  // source start, then source end
        // First ends where middle starts at 10, so its full 10 s source still fits.
        Assert.Equal((0d, 10d), vm.GetNonOverlappingTrimRange(first));
        // Middle is 2 s long, so it can slide from first's end at 8 to 15 − 2 = 13.
        Assert.Equal((8d, 13d), vm.GetNonOverlappingMoveRange(middle));
        // Last starts at 15 with nothing after it, so only its 4 s source limits the end: 15 + 4 =
        // 19.
        Assert.Equal(19, vm.GetNonOverlappingTrimRange(last).MaxEnd);
        // A cut may not leave a clip shorter than the 0.1 s a trim keeps.
        Assert.Null(vm.SplitSegmentAt(middle, S(1.05), true));
        Assert.Equal(3, vm.Segments.Count);
    }

    [Fact]
    public void ReorderMovesClipToTargetAndClosesGaps()
    {
        var vm = Track(10, 5, 3);
        var (a, b, c) = (vm.Segments[0], vm.Segments[1], vm.Segments[2]);
        b.TrackPosition = 11;                   // a gap after a
        c.TrackPosition = 20;

        var (index, marker, position) = vm.GetReorderTarget(c, 1);
        // The expected target is the front of the track: index 0 at position 0.
        Assert.Equal((0, 0d, 0d), (index, marker, position));
        Assert.True(vm.ReorderSegment(c, index));

        Assert.Equal([c, a, b], vm.Segments);
        // Reordering also closes the gap that was left at 10..11: c fills 0..3, a 3..13, b 13..18.
        Assert.Equal([0d, 3d, 13d], vm.Segments.Select(s => s.TrackPosition));
        Assert.Equal(18, vm.TrackDuration);
        Assert.Same(a, vm.GetNextSegment(c));
        // c is already at index 0, so the move reports no change.
        Assert.False(vm.ReorderSegment(c, 0));
    }

    [Fact]
    public void DeleteClipOrOnlyItsAudio()
    {
        var vm = Track(10, 5);
        var (a, b) = (vm.Segments[0], vm.Segments[1]);
        vm.SelectedSegment = b;

        // The audio edit is an undoable step, which the second Undo below reverts after the first
        // Undo restores the deleted clip.
        vm.EditSegmentAudio(a, s => s.GetAudioTrack(0).AudioRemoved = true);
        Assert.Equal(2, vm.Segments.Count);
        Assert.Equal(0, a.GetAudioTrack(0).EffectiveAudioGain);

        vm.DeleteSegment(b);
        Assert.Equal([a], vm.Segments);
        Assert.Null(vm.SelectedSegment);
        Assert.False(b.IsSelected);

        vm.Undo();
        Assert.Equal([a, b], vm.Segments);
        vm.Undo();
        Assert.False(a.GetAudioTrack(0).AudioRemoved);
    }

    [Fact]
    public void LaneVolumeAndMuteSetGainAndRaiseAudioChanged()
    {
        var vm = Track(10);
        var segment = vm.Segments[0];
        var raised = 0;
        vm.SegmentAudioChanged += () => raised++;

        vm.EditSegmentAudio(segment, s => s.GetAudioTrack(1).Volume = 0.4);
        Assert.Equal(0.4, segment.GetAudioTrack(1).EffectiveAudioGain);
        vm.EditSegmentAudio(segment, s => s.GetAudioTrack(1).AudioMuted = true);
        Assert.Equal(0, segment.GetAudioTrack(1).EffectiveAudioGain);
        // Only lane 1 was edited, so lane 0 keeps full gain.
        Assert.Equal(1, segment.GetAudioTrack(0).EffectiveAudioGain);
        // The event fires once for each EditSegmentAudio call.
        Assert.Equal(2, raised);

        // A lane takes its timing from the clip and adds only its own offset.
        segment.TrackPosition = 3;
        segment.GetAudioTrack(1).AudioOffset = 2;
        // The lane starts at 3 + 2 = 5 and ends 10 s later at 15.
        Assert.Equal((5d, 15d), (segment.GetAudioTrack(1).AudioTrackPosition, segment.GetAudioTrack(1).AudioTrackEnd));
        // The lowest offset is the negative of the clip's track position, which keeps the lane
        // from starting before track time 0.
        Assert.Equal(-3, TimelineViewModel.MinAudioOffset(segment));
    }

    [Fact]
    public void MapsTrackTimeToSourceAndBackAcrossTwoClips()
    {
        var vm = Track(10, 8);
        var (a, b) = (vm.Segments[0], vm.Segments[1]);
        a.SourceIn = S(2);
        a.SourceOut = S(8);                     // track 0..6
        b.TrackPosition = 6;
        b.SourceIn = S(1);                      // track 6..13

        // Track 3 is 3 s into a, whose in-point is 2, so it maps to source 5.
        Assert.Equal((a, S(5)), vm.MapTrackToSource(S(3)));
        // Track 7 is 1 s into b, whose in-point is 1, so it maps to source 2.
        Assert.Equal((b, S(2)), vm.MapTrackToSource(S(7)));
        Assert.Equal(S(7), vm.MapSourceToTrack(S(2), b));
        Assert.Equal(S(3), vm.MapSourceToTrack(S(5), a));

        b.TrackPosition = 9;                    // in the gap the next clip starts
        // Track 7 now falls in the gap 6..9, which maps to b's in-point.
        Assert.Equal((b, S(1)), vm.MapTrackToSource(S(7)));
    }

    [Fact]
    public void PlayheadAtTheRoundedInPointOfAnAbuttingClipMapsToThatClip()
    {
        var vm = Track(10, 8);
        var b = vm.Segments[1];
        b.SourceIn = S(1 / 30.0);               // track 10 on, right after the first clip

        // Playback writes the playhead from whole milliseconds: 33 ms puts it at 9.99967 s.
        var playhead = vm.MapSourceToTrack(TimeSpan.FromMilliseconds(Math.Round(b.SourceIn.TotalMilliseconds)), b);

        // The playhead lies about 0.3 ms before b's track start, yet it must still resolve to b
        // and not to the clip that ends there.
        Assert.Equal((b, b.SourceIn), vm.MapTrackToSource(playhead));
    }
}

public class TimelineRulerTests
{
    [Fact]
    public void RulerStepsForTwoHoursInANarrowTimelineRise()
    {
        var build = typeof(MeltaVik.Views.TimelineView).GetMethod("BuildRulerScale",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

        // The first argument spreads two hours across 200 units.
        object scale = build.Invoke(null, [200 / 7200.0, 30.0, 78.0])!;
        // Reads the named double property of the scale object by reflection.
        double Step(string name) => (double)scale.GetType().GetProperty(name)!.GetValue(scale)!;

        Assert.True(Step("MinorStep") < Step("MediumStep") && Step("MediumStep") < Step("MajorStep")
            && Step("MajorStep") < Step("LabelStep"));
    }
}
