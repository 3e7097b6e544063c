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
    public class AdjacentRoomCullingModified : MonoBehaviour { }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}
