using UnityEngine;

/// <summary>A pooled cloud; the spawn manager places, blends in and recycles it.</summary>
public class Cloud : SpawnObjectScriptBase
{
}
