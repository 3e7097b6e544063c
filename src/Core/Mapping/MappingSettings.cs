namespace LCDrone.Core.Mapping
{
    // Classifier thresholds.
    public sealed class MappingSettings
    {
        // Below this footprint a tile is door trim.
        public float MinRoomFootprint { get; set; } = 40f;

        /// <summary>
        /// Off leaves every tile as its own room.
        /// </summary>
        public bool GroupRooms { get; set; } = true;

        // Grouping only acts on tiles smaller than this.
        public float SmallRoomFootprint { get; set; } = 80f;

        // The corridor shape test: thin, and much longer than it is wide.
        public float HallwayMaxWidth { get; set; } = 6f;

        public float HallwayMinAspect { get; set; } = 3f;

        public float VerticalMinHeight { get; set; } = 16f;

        // Most tiles one group may hold.
        public int MaxGroupTiles { get; set; } = 6;

        // Widest span one group may cover.
        public float MaxGroupSpan { get; set; } = 36f;

        // How far flat floors sit apart to count as one level.
        public float FloorTolerance { get; set; } = 2.5f;

        // Two outside points this close merge.
        public float OutsideMergeRadius { get; set; } = 8f;

        /// <summary>
        /// All defaults come from the property initializers.
        /// </summary>
        public MappingSettings()
        {
        }

        // The defaults.
        public static MappingSettings Default { get { return new MappingSettings(); } }
    }
}
