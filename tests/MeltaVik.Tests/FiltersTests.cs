/*
 * Checks the effects panel's view model and the ffmpeg filter chain built from it. Each test
 * creates a FiltersViewModel with a known source size, then changes the preset, crop, aspect or
 * text overlays, and reads back the chain, the labels and the reset flags. The first test also
 * runs the chain through the ffmpeg command-line tool on a generated clip. It then reads the
 * output size back with ffprobe, so ffmpeg itself judges the chain and not just a string match.
 */
using MeltaVik.Services;
using MeltaVik.ViewModels;
using Xunit;

namespace MeltaVik.Tests;

public class FiltersTests
{
    /// <summary>
    /// Effects stay locked without a Pro account, so these view models keep IsEnabled off; the
    /// chain an unlocked export would use is built by FilterService from the same objects.
    /// </summary>
    private static FiltersViewModel Source(int w, int h)
    {
        var vm = new FiltersViewModel(new FilterService());
        // CropSizeLabel and the aspect lock turn crop fractions into pixels with this size: a 0.5
        // × 0.5 crop of 320 × 240 is labelled 160 × 120 below.
        vm.SetSourceSize(w, h);
        return vm;
    }

    [Fact]
    public void EffectsChain_IsAcceptedByFfmpeg_AndOutputsTheCropSize()
    {
        var vm = Source(320, 240);
        vm.Preset.Brightness = 0.1;
        vm.Preset.Saturation = 1.4;
        // The rect is given as fractions x, y, width, height, so width and height 0.5 of 320 × 240
        // give a 160 × 120 region.
        vm.Crop.SetRect(0.1, 0.2, 0.5, 0.5);
        vm.AddTextCommand.Execute(null);
        var text = vm.SelectedText!;
        // The text mixes an apostrophe, percent, colon, comma, brackets, semicolon and a
        // backslash, all special in ffmpeg filter syntax, so ffmpeg accepting the chain shows each
        // one is escaped.
        text.Text = @"It's 50%: a, b [x]; c\d";
        // The colour is given as #AARRGGBB and must reach drawtext as 0xRRGGBBAA: #FFFFD400
        // becomes 0xFFD400FF, with the alpha FF moved to the end.
        text.Color = "#FFFFD400";
        text.HasBox = true;
        text.End = 1;

        // The chain comes from FilterService directly, because the locked view model's own
        // BuildVfChain returns an empty string.
        var chain = new FilterService().BuildVfChain(vm.Preset, vm.Crop, vm.TextOverlays, 320, 240);
        Assert.Contains("fontcolor=0xFFD400FF", chain);

        var dir = Directory.CreateTempSubdirectory("meltavik-fx-").FullName;
        try
        {
            var clip = Path.Combine(dir, "clip.mp4");
            var output = Path.Combine(dir, "out.mp4");
            // Makes a one-second 320 × 240 test pattern at 10 fps in yuv420p as the input clip.
            TestEnvironment.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=10:duration=1",
                "-pix_fmt", "yuv420p", clip);
            TestEnvironment.Run("ffmpeg", "-v", "error", "-i", clip, "-vf", chain, output);
            // csv=p=0 prints only the values, so a 160 × 120 output reads as "160,120".
            var size = TestEnvironment.Run("ffprobe", "-v", "error", "-select_streams", "v:0",
                "-show_entries", "stream=width,height", "-of", "csv=p=0", output);
            Assert.Equal("160,120", size);
            // The label uses the multiplication sign with spaces, unlike ffprobe's comma form.
            Assert.Equal("160 × 120", vm.CropSizeLabel);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Resets_RestoreNeutralValues()
    {
        var vm = Source(1920, 1080);
        // A fresh view model has a neutral preset and crop and no text, so nothing is offered for
        // reset.
        Assert.False(vm.HasEffectsToReset);

        vm.Preset.Saturation = 1.5;
        vm.Preset.Gamma = 2;
        vm.Crop.SetRect(0, 0, 0.5, 0.5);
        Assert.True(vm.HasEffectsToReset);

        // A per-effect reset touches only its own value: saturation returns to 1 while gamma keeps
        // 2.
        vm.ResetSaturationCommand.Execute(null);
        Assert.Equal(1, vm.Preset.Saturation);
        Assert.Equal(2, vm.Preset.Gamma);

        // No window to ask in: the confirmation counts as declined and nothing is reset.
        await vm.ResetAllAsync();
        Assert.Equal(2, vm.Preset.Gamma);
        Assert.False(vm.Crop.IsDefault);

        vm.Preset.Reset();
        vm.ResetCropCommand.Execute(null);
        Assert.True(vm.Preset.IsDefault && vm.Crop.IsDefault);
        Assert.False(vm.HasEffectsToReset);

        // A text overlay on its own counts as an effect to reset, even with preset and crop at
        // their defaults.
        vm.AddTextCommand.Execute(null);
        Assert.True(vm.HasEffectsToReset);
    }

    [Fact]
    public void Locked_GivesEmptyChain_AndToggleDoesNothing()
    {
        var vm = Source(1920, 1080);
        vm.Preset.Brightness = 0.2;
        // Toggle is ignored while locked, so the panel stays hidden.
        vm.Toggle();

        Assert.False(vm.IsVisible);
        Assert.Equal("", vm.BuildVfChain());
        Assert.False(vm.HasFilters);
        // Locked, the view model emits no chain and reports no filters, yet it still tracks the
        // changed brightness as resettable.
        Assert.True(vm.HasEffectsToReset);
    }

    [Fact]
    public async Task ResetAll_MovesTheAspectSelectorBackToFree()
    {
        var vm = Source(1920, 1080);
        // The option is looked up by its label; the 16:9 test below expects it at index 1.
        vm.CropAspectIndex = Array.IndexOf(vm.CropAspectOptions, "16:9");
        var announced = new List<string?>();
        // Subscribed after setting the aspect, so only notifications raised by the reset are
        // collected.
        vm.PropertyChanged += (_, e) => announced.Add(e.PropertyName);

        // Even with the confirmation declined off Windows, the aspect selector returns to index 0
        // and announces the change.
        await vm.ResetAllAsync();

        Assert.Equal(0, vm.CropAspectIndex);
        Assert.Contains(nameof(FiltersViewModel.CropAspectIndex), announced);
    }

    [Fact]
    public void CropAspect_16x9_OnFullHdSource_LocksTheCrop()
    {
        var vm = Source(1920, 1080);
        vm.CropAspectIndex = Array.IndexOf(vm.CropAspectOptions, "16:9");
        // The requested 0.5 × 0.9 rect is forced to 16:9 in pixels: 0.5 × 1920 = 960 wide, so the
        // height becomes 540, which is 0.5 of 1080.
        vm.Crop.SetRect(0.1, 0.1, 0.5, 0.9);

        Assert.Equal(1, vm.CropAspectIndex);
        // Compares the pixel ratio to six decimals; the fraction ratio alone would be 1:1 for 960
        // × 540 of 1920 × 1080.
        Assert.Equal(16.0 / 9, vm.Crop.W * 1920 / (vm.Crop.H * 1080), 6);
        Assert.Equal("960 × 540", vm.CropSizeLabel);
        Assert.StartsWith("crop=960:540:", new FilterService().BuildVfChain(vm.Preset, vm.Crop, [], 1920, 1080));
    }
}
