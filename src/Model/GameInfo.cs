/*
 * Holds one game from the service's "objects" array, filled by Json.NET. Reg_Name names the game's
 * uninstall registry subkey. Mod_Path and Map_Path are folders under its InstallLocation that
 * receive extracted add-ons. IsAvailable is set by Search from the registry check and, together
 * with the selection, decides whether downloads are allowed.
 */
using System;

namespace GameModDownloader.Model
{
    public class GameInfo
    {
        private string other_path;
        public string OtherPath
        {
            get { return other_path; }
            set { other_path = value; }
        }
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
        private DateTime createdDate;
        public DateTime Created 
        {
            get { return createdDate; }
            set { createdDate = value; }
        }
        private DateTime updatedDate;
        public DateTime Updated
        {
            get { return updatedDate; }
            set { updatedDate = value; }
        }
        private string reg_name;
        public string Reg_Name
        {
            get { return reg_name; }
            set { reg_name = value; }
        }
        private string mod_path;
        public string Mod_Path
        {
            get { return mod_path; }
            set { mod_path = value; }
        }
        private string map_path;
        public string Map_Path
        {
            get { return map_path; }
            set { map_path = value; }
        }
        private bool isAvailable;
        public bool IsAvailable
        {
            get { return isAvailable; }
            set { isAvailable = value; }
        }
    }
}
