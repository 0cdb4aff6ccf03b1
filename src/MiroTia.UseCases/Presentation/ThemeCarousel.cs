/*
 * Holds a case-insensitive, de-duplicated ring of theme ids with a cursor that wraps around at
 * both ends.
 */
namespace MiroTia.UseCases.Presentation;

/// <summary>
/// Tracks the selected app theme and supported continuous navigation directions.
/// </summary>
public sealed class ThemeCarousel
{
    private readonly string[] _themeIds;

    private int _selectedIndex;

    public ThemeCarousel(IEnumerable<string> themeIds, string? selectedThemeId = null)
    {
        ArgumentNullException.ThrowIfNull(themeIds);

        // Blank ids are dropped, and duplicates that differ only in case keep their first
        // occurrence, preserving input order.
        _themeIds = themeIds
            .Where(themeId => !string.IsNullOrWhiteSpace(themeId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (_themeIds.Length == 0)
        {
            throw new ArgumentException("At least one theme is required.", nameof(themeIds));
        }

        var index = Array.FindIndex(
            _themeIds,
            themeId => string.Equals(themeId, selectedThemeId, StringComparison.OrdinalIgnoreCase));
        // An unknown or null selected id falls back to the first theme.
        _selectedIndex = index >= 0 ? index : 0;
    }

    public int Count => _themeIds.Length;
    public int SelectedIndex => _selectedIndex;
    public string SelectedThemeId => _themeIds[_selectedIndex];

    public string MoveNext() => Move(1);
    public string MovePrevious() => Move(-1);

    private string Move(int offset)
    {
        // Adding the length keeps the sum non-negative before the modulo; with three themes,
        // moving back from index 0 gives (0 - 1 + 3) % 3 = 2.
        _selectedIndex = (_selectedIndex + offset + _themeIds.Length) % _themeIds.Length;
        return SelectedThemeId;
    }
}
