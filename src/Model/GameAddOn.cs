using System;

namespace GameModDownloader.Model
{
    /// <summary>
    /// Plain data object filled from the "objects" array of the add-on list by Json.NET;
    /// ParentGame and ModUri are set after loading.
    /// </summary>
    public class GameAddOn
    {
        private int id;
        public int Id
        {
            get { return id; }
            set { id = value; }
        }
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        private string version;
        public string Version
        {
            get { return version; }
            set { version = value; }
        }
        /// <summary>
        /// Absolute URL of the add-on's zip archive.
        /// </summary>
        private string file;
        public string File
        {
            get { return file; }
            set { file = value; }
        }
        private Category category;
        public Category Category
        {
            get { return category; }
            set { category = value; }
        }
        private GameInfo parentGame;
        public GameInfo ParentGame
        {
            get { return parentGame; }
            set { parentGame = value; }
        }
        private Uri modUri;
        public Uri ModUri
        {
            get { return modUri; }
            set { modUri = value; }
        }
    }
}
