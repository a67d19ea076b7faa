using System;
using System.Collections.Generic;

namespace Bellanor
{
	// A* path finding on a sparse grid of nodes (8 neighbours). The cost of a step is NeighborDistance
	// (1 straight, sqrt 2 diagonal; derived finders make some nodes dearer); the estimate is the straight distance.
	public class SpatialAStar<TPathNode, TUserContext> where TPathNode : class, IPathNode<TUserContext>
	{
		private static readonly double Sqrt2 = Math.Sqrt(2.0);

		// A grid node as the search sees it: UserContext is the grid's own node.
		public class PathNode
		{
			public TPathNode UserContext { get; internal set; }
			public int X { get; internal set; }
			public int Y { get; internal set; }
			internal double G;
			internal double F;
			internal PathNode Parent;
			internal int Visit;
			internal bool Closed;
		}

		private readonly SparseCollections.Sparse2DMatrix<int, int, TPathNode> _grid;
		private readonly Dictionary<long, PathNode> _nodes = new Dictionary<long, PathNode>();
		private int _visit;

		public SpatialAStar(SparseCollections.Sparse2DMatrix<int, int, TPathNode> grid)
		{
			_grid = grid;
		}

		private static long Key(int x, int y)
		{
			return ((long)x << 32) | (uint)y;
		}

		// Tells the search that the grid node at (x, y) was set.
		public void AddNode(int x, int y, TPathNode value)
		{
			PathNode node;
			if (_nodes.TryGetValue(Key(x, y), out node))
				node.UserContext = value;
		}

		// The search node of the grid node at (x, y), null when the grid has none.
		private PathNode GetNode(int x, int y)
		{
			if (!_grid.ContainsKey(x, y))
				return null;
			TPathNode value = _grid[x, y];
			if (value == null)
				return null;
			PathNode node;
			long key = Key(x, y);
			if (!_nodes.TryGetValue(key, out node))
			{
				node = new PathNode { X = x, Y = y };
				_nodes.Add(key, node);
			}
			node.UserContext = value;
			return node;
		}

		protected virtual double Heuristic(PathNode inStart, PathNode inEnd)
		{
			double dx = inStart.X - inEnd.X;
			double dy = inStart.Y - inEnd.Y;
			return Math.Sqrt(dx * dx + dy * dy);
		}

		protected virtual double NeighborDistance(PathNode inStart, PathNode inEnd)
		{
			int dx = Math.Abs(inStart.X - inEnd.X);
			int dy = Math.Abs(inStart.Y - inEnd.Y);
			return dx + dy == 2 ? Sqrt2 : 1.0;
		}

		// The nodes from start to end (both included), or null when end cannot be reached.
		public LinkedList<TPathNode> Search(Vector2i inStartNode, Vector2i inEndNode, TUserContext inUserContext)
		{
			PathNode start = GetNode(inStartNode.x, inStartNode.y);
			PathNode end = GetNode(inEndNode.x, inEndNode.y);
			if (start == null || end == null)
				return null;
			if (start == end)
			{
				var single = new LinkedList<TPathNode>();
				single.AddLast(start.UserContext);
				return single;
			}

			++_visit;
			var open = new SortedSet<Tuple<double, long, PathNode>>(Comparer<Tuple<double, long, PathNode>>.Create((a, b) =>
			{
				int c = a.Item1.CompareTo(b.Item1);
				return c != 0 ? c : a.Item2.CompareTo(b.Item2);
			}));
			long order = 0;
			Touch(start);
			start.G = 0;
			start.F = Heuristic(start, end);
			open.Add(Tuple.Create(start.F, order++, start));

			while (open.Count > 0)
			{
				var first = open.Min;
				open.Remove(first);
				var current = first.Item3;
				if (current.Closed || first.Item1 > current.F)
					continue;
				if (current == end)
					return Reconstruct(end);
				current.Closed = true;

				for (int dx = -1; dx <= 1; ++dx)
				{
					for (int dy = -1; dy <= 1; ++dy)
					{
						if (dx == 0 && dy == 0)
							continue;
						PathNode neighbor = GetNode(current.X + dx, current.Y + dy);
						if (neighbor == null)
							continue;
						Touch(neighbor);
						if (neighbor.Closed)
							continue;
						if (neighbor != end && !neighbor.UserContext.IsWalkable(current.UserContext))
							continue;
						double g = current.G + NeighborDistance(current, neighbor);
						if (neighbor.Parent != null && g >= neighbor.G)
							continue;
						if (neighbor == start)
							continue;
						neighbor.Parent = current;
						neighbor.G = g;
						neighbor.F = g + Heuristic(neighbor, end);
						open.Add(Tuple.Create(neighbor.F, order++, neighbor));
					}
				}
			}
			return null;
		}

		// Resets the search state of a node the first time this search meets it.
		private void Touch(PathNode node)
		{
			if (node.Visit == _visit)
				return;
			node.Visit = _visit;
			node.G = 0;
			node.F = 0;
			node.Parent = null;
			node.Closed = false;
		}

		private static LinkedList<TPathNode> Reconstruct(PathNode end)
		{
			var path = new LinkedList<TPathNode>();
			for (var node = end; node != null; node = node.Parent)
				path.AddFirst(node.UserContext);
			return path;
		}
	}
}
