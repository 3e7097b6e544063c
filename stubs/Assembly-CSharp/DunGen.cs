// Stand-in for the dungeon generator types (DunGen) shipped in the game's assemblies, with only the
// members the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class Tile : MonoBehaviour { }
    public class Dungeon : MonoBehaviour { }
    public class Doorway : MonoBehaviour { }
    public class Door : MonoBehaviour { }
    public class AdjacentRoomCullingModified : MonoBehaviour
    {
        Dictionary<Tile, List<Renderer>> tileRenderers = new Dictionary<Tile, List<Renderer>>();
        Dictionary<Door, List<Renderer>> doorRenderers = new Dictionary<Door, List<Renderer>>();
        Dictionary<Tile, List<Light>> lightSources = new Dictionary<Tile, List<Light>>();
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}
