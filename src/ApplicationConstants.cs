namespace GameModDownloader
{
    /// <summary>
    /// Addresses of the add-on service.
    /// </summary>
    public static class ApplicationConstants
    {
        public const string BaseUri = "http://localhost:8765/";
        public const string GameUri = BaseUri + "api/v1/game/?format=json";
        /// <summary>
        /// Ends just before the game id, which the caller appends with the category and format.
        /// </summary>
        public const string AddOnUri = BaseUri + "api/v1/mod/?game__id=";
        public const string SupportUri = BaseUri + "support/";
    }
}
