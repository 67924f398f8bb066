/*
 * Plain data holder for an arena: root and boss transforms, center, platform size and heights,
 * lava material, spawn positions and flicker lights. Reference fields must be assigned before use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Alranix.REPO.Bowser;

internal sealed class BowserArenaInfo
{
    public Transform Root = null!;
    public Transform BossHolder = null!;
    public Vector3 Center;
    public float PlatformRadius;
    public float PlatformY;
    public float LavaY;
    public Material LavaMaterial = null!;
    public readonly List<Vector3> SpawnPositions = [];
    public readonly List<Light> FlickerLights = [];
}
