// Stand-in for the DynamicBone components the game ships: only the collider list this project fills.
using System.Collections.Generic;
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
	public List<DynamicBoneCollider> m_Colliders = new List<DynamicBoneCollider>();
}
public class DynamicBoneCollider : MonoBehaviour { }
