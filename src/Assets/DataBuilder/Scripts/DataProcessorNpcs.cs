/*
 * Processor settings asset for NPCs, adding no fields to the shared base ones.
 */
namespace Bellanor
{
	using UnityEngine;

	[CreateAssetMenu(fileName = "DataProcessorNpcs", menuName = "DataBuilder/DataProcessorNpcs", order = 8)]
	public class DataProcessorNpcs : DataProcessor 
	{

	}
}
