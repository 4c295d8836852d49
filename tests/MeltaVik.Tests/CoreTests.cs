/*
 * Tests of the first files in the build: settings load/save, crop and caption rules, the thumbnail
 * cache and the swatch converter.
 */
using System.Reflection;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.Views;
using Xunit;

namespace MeltaVik.Tests;

/// <summary>
/// DisableParallelization keeps xUnit from running this collection alongside any other, because
/// both tests below write the same settings.json.
/// </summary>
[CollectionDefinition("Settings file", DisableParallelization = true)]
public class SettingsFileCollection { }

// SettingsService caches one AppSettings per process; each test clears that cache so it reads the
// file again, whatever ran before.
[Collection("Settings file")]
public class SettingsTests
{
    /// <summary>
    /// The one settings file the tests share. SaveThenLoadRoundTrips leaves it valid, and
    /// CorruptFileLoadsDefaultsAndIsKeptAsideOnSave overwrites it with broken JSON.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppPaths.RoamingAppFolder, "settings.json");

    /// <summary>
    /// Reflection finds the private static field by its name, CachedSettings. If that field is
    /// renamed, GetField returns null and the call throws a NullReferenceException instead of
    /// clearing anything.
    /// </summary>
    private static void ForgetCache() =>
        typeof(SettingsService).GetField("CachedSettings", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

    [Fact]
    public void SaveThenLoadRoundTrips()
    {
        // Confirms the file lies under AppPaths.DataRoot, so the test writes beneath that root.
        Assert.StartsWith(AppPaths.DataRoot!, SettingsPath);
        var service = new SettingsService();
        service.Save(new AppSettings { Theme = "Ocean", CacheRamPercent = 30, RollingCache = true, WindowX = -8, WindowMaximized = true, AutoCheckUpdates = false });
        // Without this, Load would hand back the cached object from Save and never read the file.
        ForgetCache();

        var loaded = service.Load();

        Assert.Equal(("Ocean", 30, true, (int?)-8, true, false),
            (loaded.Theme, loaded.CacheRamPercent, loaded.RollingCache, loaded.WindowX, loaded.WindowMaximized, loaded.AutoCheckUpdates));
    }

    [Fact]
    public void CorruptFileLoadsDefaultsAndIsKeptAsideOnSave()
    {
        Directory.CreateDirectory(AppPaths.RoamingAppFolder);
        File.WriteAllText(SettingsPath, "{ not json");
        ForgetCache();
        var service = new SettingsService();

        var loaded = service.Load();
        // Broken JSON must give the defaults instead of throwing: AutoCheckUpdates true,
        // CacheRamPercent 50 and an empty Theme.
        Assert.Equal((true, 50, ""), (loaded.AutoCheckUpdates, loaded.CacheRamPercent, loaded.Theme));

        loaded.Theme = "Dark";
        service.Save(loaded);
        // Saving moves the broken text aside to a settings.corrupt-*.json file in the same folder
        // before it writes the new settings.
        Assert.Contains(Directory.GetFiles(AppPaths.RoamingAppFolder, "settings.corrupt-*.json"),
            f => File.ReadAllText(f) == "{ not json");
        Assert.Contains("\"Dark\"", File.ReadAllText(SettingsPath));
    }
}

public class CoreTests
{
    [Fact]
    public void CropKeepsMinimumSizeAndLockedAspectAndResets()
    {
        var crop = new CropSettings();
        // A rectangle 0.01 wide is raised to the 0.05 minimum and pushed back inside the frame:
        // 0.98 becomes 0.95, because 0.95 + 0.05 = 1.
        crop.SetRect(0.98, 0.98, 0.01, 0.01);
        Assert.Equal((0.95, 0.95, 0.05, 0.05), Rect(crop));

        crop.Aspect = 1; // square pixels on a 16:9 frame
        crop.SetRect(0, 0, 1, 1);
        // With a locked aspect of 1 on a 16:9 frame, the full height is kept and the width becomes
        // 9/16 = 0.5625 of the frame.
        Assert.Equal((0.0, 0.0, 0.5625, 1.0), Rect(crop));

        var announced = new List<string?>();
        crop.PropertyChanged += (_, e) => announced.Add(e.PropertyName);
        // Reset must raise a change for Aspect too, so that the lock clears in the bindings and
        // not only in W.
        crop.Reset();
        Assert.True(crop.IsDefault && crop.IsFreeAspect);
        Assert.Contains(nameof(CropSettings.Aspect), announced);
        Assert.Equal(1.0, crop.W);
    }

    [Fact]
    public void TextOverlayClampsPositionSizeAndTimes()
    {
        var text = new TextOverlay { X = -1, Y = 2, Size = 0.8, Start = -3 };
        // Each value is clamped: X -1 becomes 0, Y 2 becomes 1, Size 0.8 becomes 0.5 at the top
        // and Start -3 becomes 0. Size 0 then becomes the 0.01 floor.
        Assert.Equal((0.0, 1.0, 0.5, 0.0), (text.X, text.Y, text.Size, text.Start));
        text.Size = 0;
        Assert.Equal(0.01, text.Size);

        var announced = new List<string?>();
        text.PropertyChanged += (_, e) => announced.Add(e.PropertyName);
        // Setting End makes the overlay timed, and IsTimed must report that change as well.
        text.End = 2;
        Assert.True(text.IsTimed);
        Assert.Contains(nameof(TextOverlay.IsTimed), announced);
    }

    [Fact]
    public void ThumbnailCacheReadsBackUntilTheFileChanges()
    {
        var video = Path.Combine(AppPaths.TempFolder, "clip.mp4");
        Directory.CreateDirectory(AppPaths.TempFolder);
        File.WriteAllBytes(video, new byte[100]);
        // Two thumbnails are saved for a count of 2. Reading with count 3 below misses, so the
        // count is part of the cache key.
        ThumbnailCacheService.Save(video, 2, new[] { (0, 0.25, new byte[] { 1 }), (1, 0.75, new byte[] { 2, 3 }) });

        Assert.True(ThumbnailCacheService.TryRead(video, 2, out var thumbs));
        Assert.Equal(new[] { new byte[] { 1 }, new byte[] { 2, 3 } }, thumbs.Select(t => t.Bytes));
        Assert.NotEmpty(Directory.GetDirectories(AppPaths.ThumbnailCacheFolder));
        Assert.StartsWith(AppPaths.DataRoot!, AppPaths.ThumbnailCacheFolder);
        Assert.False(ThumbnailCacheService.TryRead(video, 3, out _));

        File.AppendAllText(video, "changed");
        // After the video's content changes, the saved thumbnails no longer match it.
        Assert.False(ThumbnailCacheService.TryRead(video, 2, out _));
    }

    [Fact]
    public void SwatchConverterMatchesHexIgnoringHashCaseAndValueSpaces()
    {
        var converter = new SwatchSelectionConverter();
        string Tag(object value, object parameter) => (string)converter.Convert(value, typeof(string), parameter, "");

        // The leading space, the '#' and the letter case of the value are all ignored. A space in
        // the parameter is not, and an int value never matches.
        Assert.Equal("Selected", Tag(" #1A2b3C", "1a2B3c"));
        Assert.Equal("", Tag("#1A2B3C", " 1A2B3C"));
        Assert.Equal("", Tag(0x1A2B3C, "1A2B3C"));
        // Asked for an object target, the converter gives Visibility.Collapsed when the colour
        // does not match.
        Assert.Equal(Microsoft.UI.Xaml.Visibility.Collapsed, converter.Convert("#000000", typeof(object), "#FFFFFF", ""));
    }

    /// <summary>
    /// Rounding to 9 decimals lets values such as 0.5625000000001 compare equal to the expected
    /// ones.
    /// </summary>
    private static (double, double, double, double) Rect(CropSettings c) =>
        (Math.Round(c.X, 9), Math.Round(c.Y, 9), Math.Round(c.W, 9), Math.Round(c.H, 9));
}
