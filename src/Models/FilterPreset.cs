/*
 * Holds the six colour adjustments of the Effects panel, each at a neutral value that leaves the
 * picture unchanged (1 for the factors, 0 for the offsets). IsDefault is announced with every
 * change, and Reset or the per-adjustment Reset methods write the neutral values back.
 */
using System;

namespace MeltaVik.Models;

public class FilterPreset : MeltaVik.Core.ObservableObject
{
    public const double NeutralSaturation = 1.0;
    public const double NeutralVibrance = 0.0;
    public const double NeutralBrightness = 0.0;
    public const double NeutralContrast = 1.0;
    public const double NeutralSharpness = 0.0;
    public const double NeutralGamma = 1.0;

    private double _saturation = NeutralSaturation;
    private double _vibrance = NeutralVibrance;
    private double _brightness = NeutralBrightness;
    private double _contrast = NeutralContrast;
    private double _sharpness = NeutralSharpness;
    private double _gamma = NeutralGamma;

    public double Saturation { get => _saturation; set => Set(ref _saturation, value); }
    public double Vibrance { get => _vibrance; set => Set(ref _vibrance, value); }
    public double Brightness { get => _brightness; set => Set(ref _brightness, value); }
    public double Contrast { get => _contrast; set => Set(ref _contrast, value); }
    public double Sharpness { get => _sharpness; set => Set(ref _sharpness, value); }
    public double Gamma { get => _gamma; set => Set(ref _gamma, value); }

    /// <summary>True while every adjustment sits at its neutral value.</summary>
    public bool IsDefault =>
        _saturation == NeutralSaturation && _vibrance == NeutralVibrance &&
        _brightness == NeutralBrightness && _contrast == NeutralContrast &&
        _sharpness == NeutralSharpness && _gamma == NeutralGamma;

    public void ResetSaturation() => Saturation = NeutralSaturation;
    public void ResetVibrance() => Vibrance = NeutralVibrance;
    public void ResetBrightness() => Brightness = NeutralBrightness;
    public void ResetContrast() => Contrast = NeutralContrast;
    public void ResetSharpness() => Sharpness = NeutralSharpness;
    public void ResetGamma() => Gamma = NeutralGamma;

    public void Reset()
    {
        ResetSaturation();
        ResetVibrance();
        ResetBrightness();
        ResetContrast();
        ResetSharpness();
        ResetGamma();
    }

    private void Set(ref double field, double value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (SetProperty(ref field, value, name)) OnPropertyChanged(nameof(IsDefault));
    }
}
