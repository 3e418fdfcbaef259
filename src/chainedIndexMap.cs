/*
 * Remaps an index through one map and then a second, so that two remappings act as a single map.
 */
using UnityEngine;
using g3;

// Composes two index maps: indexval = secondMap[firstMap[index]];
public class ChainedIndexMap : IIndexMap
{ 
	IIndexMap firstMap ;
	IIndexMap secondMap ;
        
	/// <summary>
	/// firstMap is applied first, so each value it returns must be a valid index for secondMap.
	/// </summary>
	public int this[int index] { get {  return secondMap[firstMap[index]];} }

	public ChainedIndexMap(IIndexMap firstMap, IIndexMap secondMap)
	{
        this.firstMap = firstMap;
		this.secondMap= secondMap;
	}

}
