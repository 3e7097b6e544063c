namespace LCDrone.Core.Navigation
{
    /// <summary>
    /// A platform-neutral snapshot of one player, so follow logic stays out of Unity.
    /// <para>
    /// Identity is a pair: the client id and the player object's id may differ.
    /// </para>
    /// </summary>
    public readonly struct PlayerInfo
    {
        /// <summary>Client id - the network identity used to send a message to this player.</summary>
        public ulong ClientId { get; }

        /// <summary>Id of the player object; defaults to the client id.</summary>
        public ulong PlayerClientId { get; }

        public string Name { get; }

        /// <summary>False for a dead player.</summary>
        public bool IsAlive { get; }

        /// <summary>Defaults give a player whose client id and player id are the same number
        /// and who is alive.</summary>
        public PlayerInfo(ulong clientId, string name, bool isAlive = true, ulong? playerClientId = null)
        {
            ClientId = clientId;
            // Null means the player object id equals the client id.
            PlayerClientId = playerClientId ?? clientId;
            // A null name becomes empty, so ToString never has to handle null.
            Name = name ?? "";
            IsAlive = isAlive;
        }

        public override string ToString()
        {
            // Example: an alive player with client id 3 prints the name then "(3)". A dead one
            // prints "(3, dead)". PlayerClientId is not shown.
            return string.Format("{0} ({1}{2})", Name, ClientId, IsAlive ? "" : ", dead");
        }
    }
}
