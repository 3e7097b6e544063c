// Stand-in for the dungeon generator types (DunGen) shipped in the game's assemblies, with only the
// members the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using DunGen.Graph;

namespace DunGen
{
    public class Tile : MonoBehaviour
    {
        public GameObject Prefab;
        public TilePlacementData Placement = new TilePlacementData();
        public List<Doorway> AllDoorways = new List<Doorway>();
        public List<Doorway> UsedDoorways = new List<Doorway>();

        /// <summary>The tile's local bounds placed in the world.</summary>
        public Bounds Bounds => new Bounds(transform.TransformPoint(Placement.LocalBounds.center), Placement.LocalBounds.size);
    }

    [Serializable]
    public class TilePlacementData
    {
        public Bounds LocalBounds;
        public float NormalizedPathDepth;
    }

    public class Dungeon : MonoBehaviour
    {
        public DungeonFlow DungeonFlow;
        public List<Tile> AllTiles = new List<Tile>();
    }

    public class Doorway : MonoBehaviour
    {
        public Doorway ConnectedDoorway;
        public Tile Tile;
        public Door DoorComponent;
    }

    public class Door : MonoBehaviour
    {
        public bool IsOpen = true;
        public bool ShouldCullBehind => !IsOpen;
    }

    public class DungeonGenerator
    {
        public DungeonFlow DungeonFlow;
        public Dungeon CurrentDungeon;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }
    public class AdjacentRoomCullingModified : MonoBehaviour
    {
        /// <summary>
        /// Nothing fills these dictionaries here, so reading them by reflection finds no renderers;
        /// the game's culler fills them per tile and door.
        /// </summary>
        Dictionary<Tile, List<Renderer>> tileRenderers = new Dictionary<Tile, List<Renderer>>();
        Dictionary<Door, List<Renderer>> doorRenderers = new Dictionary<Door, List<Renderer>>();
        Dictionary<Tile, List<Light>> lightSources = new Dictionary<Tile, List<Light>>();
        public bool Ready = true;
        public int AdjacentTileDepth = 1;
        public bool CullBehindClosedDoors = true;
        public Dictionary<Renderer, bool> OverrideRendererVisibilities = new Dictionary<Renderer, bool>();
        public Dictionary<Light, bool> OverrideLightVisibilities = new Dictionary<Light, bool>();

        /// <summary>
        /// Every tile counts as visible in this stub, whereas the game's culler reports only the
        /// tiles it is currently showing.
        /// </summary>
        public bool IsTileVisible(Tile tile) => true;
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}
