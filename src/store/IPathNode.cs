namespace Bellanor
{
	// A node of the path-finding grid (SpatialAStar).
	public interface IPathNode<T>
	{
		bool IsWalkable(IPathNode<T> nodeFrom);
	}
}
