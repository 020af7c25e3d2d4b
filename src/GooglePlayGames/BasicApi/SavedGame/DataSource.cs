namespace GooglePlayGames.BasicApi.SavedGame
{
    /// <summary>
    /// Data source.
    /// </summary>
    public enum DataSource
    {
        /// <summary>
        /// By declaration order, ReadCacheOrNetwork is 0 and ReadNetworkOnly is 1.
        /// </summary>
        ReadCacheOrNetwork,
        ReadNetworkOnly
    }
}
