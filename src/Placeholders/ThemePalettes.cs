// PLACEHOLDER: replaced by the real ThemePalettes at merge.
namespace MeltaVik.Theme;

public static class ThemePalettes { public static string Apply(string themeOverride, bool systemIsDark) => themeOverride; }
