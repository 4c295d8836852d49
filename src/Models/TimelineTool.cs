/*
 * The timeline's pointer tools: Selection picks, moves and trims clips; Razor cuts a clip where it
 * is clicked.
 */
namespace MeltaVik.Models;

public enum TimelineTool
{
    Selection,
    Razor
}
