/*
 * Defines an area-of-effect shape as a grid of Empty, Filled and Pivot cells, and projects that
 * shape onto pathfinding nodes around a pivot node, turned to face a direction. PatronEntryMatrix
 * stores the grid and draws editable cells whose state cycles through Switch. The instance
 * FillNodes overloads take one of two paths. One projects over the graph's node set directly. The
 * other temporarily adds extra nodes to a shared static cache set, projects over that set, and
 * then removes them. The lookup and count helpers read the same grid, and a lazily built Simple
 * pattern with a single pivot cell serves as a default.
 */
using System;
using Rentetor.Tools;
using Rentetor.Tools.Serialization;
using UnityEngine;
using Rentetor.MetalSlug.Tools.Serialization;
using Rentetor.MetalSlug.Pathfinding;
using System.Collections.Generic;

namespace Rentetor.MetalSlug.Weapons
{
    [Serializable]
    public class PatronEntryMatrix : SerializedMatrix<EPatronEntry>
    {
        public PatronEntryMatrix(EPatronEntry[,] matrix) : base(matrix)
        {}

        /// <summary>
        /// This is the next state in the editor cycle: Empty becomes Filled, Filled becomes Pivot,
        /// and Pivot or any other value returns to Empty.
        /// </summary>
        private static EPatronEntry Switch(EPatronEntry entry)
        {
            return entry switch
            {
                EPatronEntry.Empty => EPatronEntry.Filled,
                EPatronEntry.Filled => EPatronEntry.Pivot,
                _ => EPatronEntry.Empty,
            };
        }
        /// <summary>
        /// Unknown values get default(Color), which is transparent black.
        /// </summary>
        private static Color GetColor(EPatronEntry entry)
        {
            return entry switch
            {
                EPatronEntry.Empty => Color.white,
                EPatronEntry.Filled => Color.yellow,
                EPatronEntry.Pivot => Color.red,
                _ => default,
            };
        }
        /// <summary>
        /// Only Pivot cells get a text label; every other entry gets null.
        /// </summary>
        private static string GetLabel(EPatronEntry entry)
        {
            return entry switch
            {
                EPatronEntry.Pivot => "P",
                _ => null
            };
        }
        /// <summary>
        /// Draws one cell with the three helpers above and returns the entry, which may have
        /// changed.
        /// </summary>
        private static EPatronEntry DrawMatrixCell(Rect rect, EPatronEntry entry)
        {
            entry = MatrixUtility.DrawCell(rect, entry, Switch, GetColor, GetLabel);
            return entry;
        }
    }


    [CreateAssetMenu(fileName = "AoEPatron", menuName = "MetalSlug/Weapons/AoEPatron")]
    public class AoEPatron : ScriptableObject
    {
        #region Singletons
        /// <summary>
        /// Backing field for Simple. It is rebuilt whenever the IsNull check reports it missing.
        /// </summary>
        public static AoEPatron _simple;
        public static AoEPatron Simple
        {
            get
            {
                if (_simple.IsNull())
                {
                    // Created in memory rather than loaded as an asset. It is a one-cell grid
                    // whose only cell is the pivot, with the pivot kept, so its single cell maps
                    // to a zero offset from the pivot node.
                    _simple = CreateInstance<AoEPatron>();
                    _simple._excludePivot = false;
                    _simple._patron = new(new EPatronEntry[,] { { EPatronEntry.Pivot } });
                }
                return _simple;
            }
        }
        #endregion
        #region members
        /// <summary>
        /// When true, the pivot node is removed from FillNodes results and is left out of
        /// GetNodesCount.
        /// </summary>
        [SerializeField]
        private bool _excludePivot;
        [SerializeField]
        private PatronEntryMatrix _patron;
        #endregion

        #region internals
        /// <summary>
        /// Every non-pivot cell becomes Filled and pivot cells stay where they are. Nothing happens
        /// when no grid is set.
        /// </summary>
        private void Fill()
        {
            if (_patron == null)
                return;
            Vector2Int size = _patron.Size;
            for (int i = 0; i < size.x; i++)
                for (int j = 0; j < size.y; j++)
                    if (_patron[i, j] != EPatronEntry.Pivot)
                        _patron[i, j] = EPatronEntry.Filled;
        }
        /// <summary>
        /// True when the width is even or the height is zero or less. For example, 3x3 passes,
        /// while 4x3 and 3x0 fail.
        /// </summary>
        private bool SizeInvalid
        {
            get
            {
                Vector2Int size = Size;
                return size.x % 2 == 0 || size.y <= 0;
            }
        }
        /// <summary>
        /// True only when a grid exists and holds no Pivot cell. A missing grid reports false.
        /// </summary>
        private bool NoPivot
        {
            get
            {
                if (Patron == null)
                    return false;
                EPatronEntry[,] _patron = Patron;
                for (int i = _patron.GetLowerBound(0); i <= _patron.GetUpperBound(0); i++)
                    for (int j = _patron.GetLowerBound(1); j <= _patron.GetUpperBound(1); j++)
                        if (_patron[i, j] == EPatronEntry.Pivot)
                            return false;
                return true;
            }
        }

        #endregion
        #region accessor

        private EPatronEntry[,] Patron => _patron?.Matrix;
        /// <summary>
        /// Width and height of the grid, or zero by zero when no grid is set.
        /// </summary>
        public Vector2Int Size => _patron?.Size ?? Vector2Int.zero;

        /// <summary>
        /// Results are appended to aoeNodes, which is not cleared first. List.Remove drops only the
        /// first occurrence of the pivot.
        /// </summary>
        public void FillNodes(DijkstraGraph graph, Node pivot, EDirection direction, List<Node> aoeNodes)
        {
            FillNodes(Patron, graph, pivot, direction, true, aoeNodes);
            if (_excludePivot)
                aoeNodes.Remove(pivot);
        }
        /// <summary>
        /// With no extension, this falls back to the plain overload. Otherwise it seeds the shared
        /// GraphCache from the graph only if the cache is empty, adds the extension nodes, and
        /// projects over the combined set. It clears the cache at the end only when this call
        /// seeded it, so a caller that had already filled the cache keeps its contents.
        /// </summary>
        public void FillNodes(DijkstraGraph graph, ExtendGraphContext extend, Node pivot, EDirection direction, List<Node> aoeNodes)
        {
            if (extend.IsNullOrEmpty())
            {
                FillNodes(graph, pivot, direction, aoeNodes);
                return;
            }
            bool empty = GraphCache.IsNullOrEmpty();
            if (empty)
                GraphCache.Synchronize(graph.Hashset);
            // The pooled set records exactly which extension nodes were added, so the same nodes
            // can be removed once the projection is done.
            using (PoolableHashSet<Node>.Pool(out HashSet<Node> hashset))
            {
                extend.FillNodes(hashset);
                GraphCache.AddRange(hashset);
                FillNodes(Patron, GraphCache, pivot, direction, true, aoeNodes);
                GraphCache.RemoveRange(hashset);
            }
            if (_excludePivot)
                aoeNodes.Remove(pivot);
            if (empty)
                GraphCache.Clear();
        }

        /// <summary>
        /// Column is x and row is y. Any position outside the grid returns Empty instead of
        /// throwing: for a 3x2 grid, (2,1) is read, while (3,0) or (0,-1) give Empty. With no grid
        /// the size is zero, so every position gives Empty.
        /// </summary>
        public EPatronEntry GetEntry(Vector2Int position)
        {
            Vector2Int size = Size;
            int col = position.x;
            int row = position.y;
            if (col >= size.x || row >= size.y || col < 0 || row < 0)
                return EPatronEntry.Empty;
            return Patron[col, row];
        }  
        /// <summary>
        /// Same projection as the first FillNodes, written into a list obtained from NodeList.Get,
        /// which is then handed to the caller.
        /// </summary>
        public NodeList GetNodes(DijkstraGraph graph, Node pivot, EDirection direction)
        {
            NodeList result = NodeList.Get();
            FillNodes(graph, pivot, direction, result);
            return result;
        } 
        /// <summary>
        /// Throws when the grid has no Pivot cell.
        /// </summary>
        public Vector2Int GetPivotCoordinates()
            => GetPivotCoordinates(Patron);
        /// <summary>
        /// Counts Filled cells, plus Pivot cells unless the pivot is excluded. For example, a 3x3
        /// grid of eight Filled cells around one Pivot counts 9, or 8 when _excludePivot is set.
        /// </summary>
        public int GetNodesCount()
        {
            int count = 0;
            for (int i = 0, width = Patron.GetLength(0); i < width; i++)
                for (int j = 0, height = Patron.GetLength(1); j < height; j++)
                    if (Patron[i, j] != EPatronEntry.Pivot || !_excludePivot)
                        if (Patron[i, j] != EPatronEntry.Empty)
                            count++;
            return count;
        }
        public bool IsEmpty()
            => GetNodesCount() == 0;
        #endregion

        #region statics

        /// <summary>
        /// Convenience overload that projects over the graph's Hashset.
        /// </summary>
        public static void FillNodes(EPatronEntry[,] _patron, DijkstraGraph graph, Node pivot, EDirection direction, bool rotateClockWise, List<Node> nodes)
            => FillNodes(_patron, graph.Hashset, pivot, direction, rotateClockWise, nodes);

        /// <summary>
        /// A None direction is treated as North, and right is derived from up. Each non-empty cell
        /// becomes an offset from the pivot: its column distance is scaled by the right direction's
        /// offset and its row distance by the up direction's offset. DistantNeighbour then resolves
        /// that offset from the pivot node within the given set, and offsets with no node are
        /// skipped.
        /// </summary>
        public static void FillNodes(EPatronEntry[,] _patron, HashSet<Node> graph, Node pivot, EDirection direction, bool rotateClockWise, List<Node> nodes)
        {
            if (direction == EDirection.None)
                direction = EDirection.North;
            EDirection up;
            EDirection right;
            up = direction;
            right = direction.RotateClockwise().Reverse();
            Vector2Int pivotCoordinates = GetPivotCoordinates(_patron);
            for (int width = 0, widthMax = _patron.GetLength(0); width < widthMax; width++)
                for (int height = 0, heightMax = _patron.GetLength(1); height < heightMax; height++)
                {
                    if (_patron[width, height] != EPatronEntry.Empty)
                    {
                        // Offsets are the pivot index minus the cell index. In a 3x1 grid with the
                        // pivot at column 1, column 0 gives x = 1 and column 2 gives x = -1, so
                        // the two outer cells land one step each way along right, with y = 0.
                        int y = pivotCoordinates.y - height;
                        int x = pivotCoordinates.x - width;
                        Vector3Int delta = (right.GetCoordinatesOffset() * x) + (up.GetCoordinatesOffset() * y);
                        Node foundNode = pivot.DistantNeighbour(graph, delta);
                        if (foundNode != null)
                            nodes.Add(foundNode);
                    }
                }
        }
        /// <summary>
        /// Static node set shared by every pattern for the extended FillNodes. It is created lazily
        /// with an initial capacity of 1000.
        /// </summary>
        private static HashSet<Node> _graphCache;
        public static HashSet<Node> GraphCache => _graphCache ??= new(1000);
        /// <summary>
        /// Scans columns, then rows, and returns the first Pivot found, so with several pivots the
        /// lowest column wins. Throws if there is none.
        /// </summary>
        private static Vector2Int GetPivotCoordinates(EPatronEntry[,] _patron)
        {
            for (int width = 0, widthMax = _patron.GetLength(0); width < widthMax; width++)
                for (int height = 0, heightMax = _patron.GetLength(1); height < heightMax; height++)
                {
                    if (_patron[width, height] == EPatronEntry.Pivot)
                        return new(width, height);
                }
            throw new Exception("no Pivot !");
        }

        #endregion
    }
}
