namespace Bellanor
{
	// An element of a PriorityQueue: it keeps its position in the queue.
	public interface IIndexedObject
	{
		int Index { get; set; }
	}
}
