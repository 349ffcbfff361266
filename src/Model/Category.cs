namespace GameModDownloader.Model
{
    /// <summary>
    /// An add-on's category, "mod" or "map".
    /// </summary>
    public class Category
    {
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }
}
