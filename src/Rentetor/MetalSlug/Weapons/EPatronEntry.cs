/*
 * Cell states of an area-of-effect grid: unused, covered, or the anchor cell.
 */
namespace Rentetor.MetalSlug.Weapons
{
    public enum EPatronEntry
    {
        Empty,
        Filled,
        Pivot
    }
}
