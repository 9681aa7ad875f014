/*
 * Holds the settings AoEPatronView reads: the minimum grid size and cell size, whether to square
 * the grid, centre the pivot or resize cells, and the three cell colours. The flags and the
 * minimum cell size go through SafeGetOrDefault; the grid minimum and the colours are converted
 * straight from their references.
 */
using UnityEngine;

using Rentetor.Tools;
using Rentetor.Tools.Values;

namespace Rentetor.MetalSlug.Weapons.UI
{
    [CreateAssetMenu( fileName = nameof( AoEPatronViewStyle ) + ".style.asset", menuName = "MetalSlug/Weapons/" + nameof( AoEPatronViewStyle ) )]
    public class AoEPatronViewStyle : RentetorScriptableObject
    {
        /// <summary>
        /// Serves as the minimum cell count per axis in GetSize and as the reference grid whose
        /// extent GetCellSize keeps.
        /// </summary>
        [SerializeField] private Vector2IntValueRef _minGridSize;
        [SerializeField] private Vector2ValueRef _minGridCellSize;
        [SerializeField] private BoolValueRef _squareGrid;
        [SerializeField] private BoolValueRef _centerPivot;
        [SerializeField] private BoolValueRef _resizeCell;
        [SerializeField] private ColorValueRef _emptyCell;
        [SerializeField] private ColorValueRef _aoeCell;
        [SerializeField] private ColorValueRef _pivotCell;

        public Vector2Int MinGridSize => _minGridSize;
        public bool SquareGrid => _squareGrid.SafeGetOrDefault();
        public bool CenterPivot => _centerPivot.SafeGetOrDefault();
        public bool ResizeCell => _resizeCell.SafeGetOrDefault();
        public Vector2 MinGridCellSize => _minGridCellSize.SafeGetOrDefault();
        public Color EmptyCellColor => _emptyCell;
        public Color AOECellColor => _aoeCell;
        public Color PivotCellColor => _pivotCell;
    }
}
