/*
 * Draws an area-of-effect pattern, given as an AoEPatron or as a raw EPatronEntry grid, as a grid
 * of pooled colour cells. Both Setup overloads follow the same path. GetSize picks the view
 * dimensions and an offset, SetupGrid configures the GridLayoutGroup, and the pooler is sized to
 * width times height. Each view cell is then mapped to a pattern cell by adding the offset and
 * coloured by its entry kind.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using Rentetor.Tools;
using Rentetor.Tools.ValueTarget;
using Rentetor.Tools.CollectionExtensions;

namespace Rentetor.MetalSlug.Weapons.UI
{
    public class AoEPatronView : MonoBehaviour
    {
        [SerializeField] private AoEPatronViewStyle _style;
        [SerializeField] private GridLayoutGroup _grid;
        [SerializeField] private ColorTargetPoolerComponent _colorPooler;

        /// <summary>
        /// The first array dimension is x and the second is y, and the pivot is found by scanning
        /// for the Pivot entry. A non-empty array with no pivot therefore throws before anything is
        /// drawn.
        /// </summary>
        public void Setup( EPatronEntry[,] patron )
        {
            Vector2Int viewSize = GetSize( ArrayExtensions.GetSize( patron ), GetPivotCoordinates( patron ), out Vector2Int offset );
            int totalCount = viewSize.x * viewSize.y;
            SetupGrid( viewSize );

            // Relies on the pooler holding at least totalCount items afterwards, since targets is
            // indexed up to totalCount minus one.
            _colorPooler.FreeOrGetCount( totalCount );
            List<ColorTarget> targets = _colorPooler.Items;

            Vector2Int index = Vector2Int.zero;
            for( index.y = 0; index.y < viewSize.y; index.y++ )
            {
                for( index.x = 0; index.x < viewSize.x; index.x++ )
                {
                    // Row-major index: in a view 5 wide, cell (2,1) is item 7, which matches the
                    // order the grid uses with a fixed column count of 5 and a horizontal start
                    // axis.
                    int i = index.y * viewSize.x + index.x;
                    ColorTarget target = targets[i];

                    // With a centred pivot the offset is negative, so leading view cells fall
                    // outside the pattern and read as Empty.
                    Vector2Int entryIndex = index + offset;
                    EPatronEntry entry = GetEntry( patron, entryIndex );
                    target.SafeSetValue( GetColor( entry ) );
                }
            }
        }

        public void Setup( AoEPatron patron )
        {
            Vector2Int viewSize = GetSize( patron, out Vector2Int offset );
            int totalCount = viewSize.x * viewSize.y;
            SetupGrid( viewSize );

            _colorPooler.FreeOrGetCount( totalCount );
            List<ColorTarget> targets = _colorPooler.Items;

            Vector2Int index = Vector2Int.zero;
            for( index.y = 0; index.y < viewSize.y; index.y++ )
            {
                for( index.x = 0; index.x < viewSize.x; index.x++ )
                {
                    int i = index.y * viewSize.x + index.x;
                    ColorTarget target = targets[i];

                    Vector2Int entryIndex = index + offset;
                    EPatronEntry entry = GetEntry( patron, entryIndex );
                    target.SafeSetValue( GetColor( entry ) );
                }
            }
        }
        /// <summary>
        /// A null pattern yields Pivot at entry (0,0) and Empty everywhere else, so the view still
        /// marks the centre.
        /// </summary>
        private EPatronEntry GetEntry( AoEPatron patron, Vector2Int entryIndex )
        {
            if( patron.IsNotNull() )
            {
                return patron.GetEntry( entryIndex );
            }
            else
            {
                return entryIndex != Vector2Int.zero ? EPatronEntry.Empty : EPatronEntry.Pivot;
            }
        }
        /// <summary>
        /// Indices outside the array are Empty. (0,0) can only be outside when the array has no
        /// cells, and then it is drawn as the pivot.
        /// </summary>
        private EPatronEntry GetEntry( EPatronEntry[,] patron, Vector2Int entryIndex )
        {
            Vector2Int patronSize = ArrayExtensions.GetSize( patron );
            if( entryIndex.x >= 0 && entryIndex.y >= 0 && patronSize.x > entryIndex.x && patronSize.y > entryIndex.y )
            {
                return patron[entryIndex.x, entryIndex.y];
            }
            else
            {
                return entryIndex != Vector2Int.zero ? EPatronEntry.Empty : EPatronEntry.Pivot;
            }
        }

        /// <summary>
        /// Cells are resized only when the style asks for it and both dimensions are positive. The
        /// column constraint is set on every call so layout order keeps matching the row-major
        /// index in Setup.
        /// </summary>
        private void SetupGrid( Vector2Int size )
        {
            if( _style.ResizeCell )
            {
                Vector2Int minGridSize = _style.MinGridSize;
                Vector2 minGridCellSize = _style.MinGridCellSize;
                Vector2 spacing = _grid.spacing;

                if( size.x > 0 && size.y > 0 )
                {
                    Vector2 cellSize = new Vector2(
                        GetCellSize( minGridSize.x, minGridCellSize.x, size.x, spacing.x ),
                        GetCellSize( minGridSize.y, minGridCellSize.y, size.y, spacing.y )
                    );
                    _grid.cellSize = cellSize;
                }
            }

            _grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            _grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            _grid.constraintCount = size.x;
        }
        /// <summary>
        /// Shrinks cells so that a grid larger than the minimum keeps the minimum grid's total
        /// extent. With minSize 3, minCellSize 30, spacing 2 and size 5, the span is 3×30+2×2=94;
        /// removing 4×2=8 of spacing leaves 86, giving cells of 17.2. Grids no larger than the
        /// minimum, or a non-positive minimum, keep minCellSize.
        /// </summary>
        private float GetCellSize( int minSize, float minCellSize, int size, float spacing )
        {
            if( minSize <= 0 || size <= minSize )
            {
                return minCellSize;
            }

            float sumOfAllSpacing = ( size - 1 ) * spacing;
            float minCellWithSpacing = ( ( minSize * minCellSize ) + ( ( minSize - 1 ) * spacing ) - sumOfAllSpacing );
            return ( minCellWithSpacing / size );
        }

        private Vector2Int GetSize( AoEPatron patron, out Vector2Int offset )
        {
            patron = patron.Safe();
            Vector2Int patronSize = patron?.Size ?? Vector2Int.zero;
            Vector2Int pivotPosition = patron?.GetPivotCoordinates() ?? Vector2Int.zero;

            return GetSize( patronSize, pivotPosition, out offset );
        }
        /// <summary>
        /// Size is at least the style minimum, squared if asked; when centring, it grows by twice the
        /// pivot's distance from the middle and becomes odd, so the pivot lands on the centre cell.
        /// </summary>
        private Vector2Int GetSize( Vector2Int size, Vector2Int pivotPosition, out Vector2Int offset )
        {
            Vector2Int minSize = _style.MinGridSize;
            Vector2Int viewSize = new Vector2Int( Mathf.Max( size.x, minSize.x ), Mathf.Max( size.y, minSize.y ) );

            if( _style.SquareGrid )
            {
                viewSize.x = viewSize.y = Mathf.Max( viewSize.x, viewSize.y );
            }

            offset = Vector2Int.zero;
            if( _style.CenterPivot )
            {
                // Example with a 3×2 pattern, pivot (0,1) and no minimum. The first offset is
                // (-1,0), the size grows to 5×2, and odd rounding makes the view 5×3. The final
                // offset (-2,0) then puts the pivot on centre cell (2,1).
                Vector2Int sizeOver2 = viewSize / 2;

                offset = pivotPosition - sizeOver2;

                size.x += Mathf.Abs( offset.x * 2 );
                size.y += Mathf.Abs( offset.y * 2 );

                viewSize = new Vector2Int( Mathf.Max( size.x, minSize.x ), Mathf.Max( size.y, minSize.y ) );
                if( _style.SquareGrid )
                {
                    viewSize.x = viewSize.y = Mathf.Max( viewSize.x, viewSize.y );
                }

                // Integer halving, then doubling plus one, makes each axis odd: 4 becomes 5 and 5
                // stays 5.
                sizeOver2 = viewSize / 2;
                viewSize = sizeOver2 * 2 + Vector2Int.one;

                offset = pivotPosition - sizeOver2;
            }

            return viewSize;
        }

        /// <summary>
        /// Any value other than Filled or Pivot, Empty included, uses the empty colour.
        /// </summary>
        private Color GetColor( EPatronEntry entry )
        {
            switch( entry )
            {
                case EPatronEntry.Filled:
                    return _style.AOECellColor;
                case EPatronEntry.Pivot:
                    return _style.PivotCellColor;
                case EPatronEntry.Empty:
                default:
                    return _style.EmptyCellColor;
            }
        }

        /// <summary>
        /// Returns the first Pivot met scanning dimension 0, then dimension 1, as (dimension 0
        /// index, dimension 1 index). This is the axis order GetEntry uses for x and y. An empty
        /// array gives the origin.
        /// </summary>
        private Vector2Int GetPivotCoordinates( EPatronEntry[,] _patron )
        {
            if( _patron.IsNullOrEmpty() )
            {
                return Vector2Int.zero;
            }

            for( int i = 0, rowCount = _patron.GetLength( 0 ); i < rowCount; i++ )
            {
                for( int j = 0, columnCount = _patron.GetLength( 1 ); j < columnCount; j++ )
                {
                    if( _patron[i, j] == EPatronEntry.Pivot )
                    {
                        return new Vector2Int( i, j );
                    }
                }
            }

            throw new Exception( "no Pivot !" );
        }
    }
}
