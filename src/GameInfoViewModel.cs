/*
 * Logs a user in through a modal dialog, loads a JSON list of games from a web service and, once a
 * game is chosen, the mod or map add-ons for that game, then downloads selected add-ons one at a
 * time and unzips each into the game's install folder read from the Windows uninstall registry.
 * The constructor calls ShowLogin, which calls LoadGameList; the completion handler fills
 * SupportedGames or SupportedAddOns, depending on whether CurrentGame is set.
 * AddOnSelectionChanged fills SelectedAddOns, and QueueDownload pushes them onto _downloadQueue.
 * DownloadAddOn pops one item, and the file-completed handler extracts it and calls DownloadAddOn
 * again until the queue is empty. CurrentAddOn is non-null while this chain is running, and
 * filename and downloadPath carry the current item's paths from the download step to extraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GameModDownloader.Model;
using Microsoft.Win32;
using System.Net;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using Ionic.Zip;
using GameModDownloader.Properties;
namespace GameModDownloader
{
    public class GameInfoViewModel : ViewModelBase
    {
        private string _gameId;
        private GameInfo _currentGame;
        private GameAddOn currentAddOn;
        private WebClient client;
        /// <summary>
        /// Full path of the zip for the add-on being downloaded, set in DownloadAddOn and read and
        /// deleted by the extraction methods.
        /// </summary>
        private string filename;
        private string processor;
        /// <summary>
        /// Root of the HKLM uninstall key, chosen once in the constructor; a game's Reg_Name is
        /// appended to it to find that game.
        /// </summary>
        private string regPath;
        /// <summary>
        /// Set by Search to the selected game's full uninstall key; only
        /// CopyExtractedFilesToGameDirectory reads it.
        /// </summary>
        private string regKey;
        /// <summary>
        /// Rebuilt for each queued item: the Documents\myAddOns folder, then that folder plus the
        /// zip's base name.
        /// </summary>
        private string downloadPath;
        private bool isMapsChecked = false;
        private bool isModsChecked = true;
        /// <summary>
        /// Static, so every instance of the view model sees the same logged-in user; ShowLogin
        /// tests this field, not the constructor argument.
        /// </summary>
        private static UserInfo user;
        private string status;
        private string queueStatus;
        private List<GameInfo> _gameList;
        private List<GameAddOn> _addonsList;
        /// <summary>
        /// Add-ons waiting to download; an empty queue together with a null CurrentAddOn means no
        /// download chain is running.
        /// </summary>
        private Queue<GameAddOn> _downloadQueue = new Queue<GameAddOn>();
        private ObservableCollection<GameInfo> _supportedGames = new ObservableCollection<GameInfo>();
        private ObservableCollection<GameAddOn> _supportedAddOns = new ObservableCollection<GameAddOn>();
        private List<GameAddOn> _selectedAddOns = new List<GameAddOn>();
        private RelayCommand<object> selectionChangedCommand;
        private bool canDownload;
        private ICommand downloadCommand;
        private ICommand searchCommand;
        private ICommand clearCommand;
        private RelayCommand<string> menuCommand;
        private RelayCommand<object> navigateCommand;
        public UserInfo User
        {
            get { return user; }
            set
            {
                if (value != user)
                {
                    user = value;
                    this.RaisePropertyChanged("User");
                }
            }
        }
        public GameInfo CurrentGame
        {
            get { return _currentGame; }
            set
            {
                if (value != _currentGame)
                {
                    _currentGame = value;
                    this.RaisePropertyChanged("CurrentGame");
                }
            }
        }
        public ObservableCollection<GameInfo> SupportedGames
        {
            get { return _supportedGames; }
            set
            {
                if (_supportedGames != value)
                {
                    _supportedGames = value;
                    this.RaisePropertyChanged("SupportedGames");
                }
            }
        }
        public string GameId
        {
            get { return _gameId; }
            set
            {
                if (value != _gameId)
                {
                    _gameId = value;
                    this.RaisePropertyChanged("GameId");
                }
            }
        }
        public GameAddOn CurrentAddOn
        {
            get { return currentAddOn; }
            set
            {
                if (currentAddOn != value)
                {
                    currentAddOn = value;
                    this.RaisePropertyChanged("CurrentAddOn");
                }
            }
        }
        public ObservableCollection<GameAddOn> SupportedAddOns
        {
            get { return _supportedAddOns; }
            set
            {
                if (_supportedAddOns != value)
                {
                    _supportedAddOns = value;
                    this.RaisePropertyChanged("SupportedAddOns");
                }
            }
        }
        public string Status
        {
            get { return status; }
            set
            {
                if (status != value)
                {
                    status = value;
                    this.RaisePropertyChanged("Status");
                }
            }
        }
        public string QueueStatus
        {
            get
            {
                return queueStatus;
            }
            set
            {
                if (queueStatus != value)
                {
                    queueStatus = value;
                    this.RaisePropertyChanged("QueueStatus");
                }
            }
        }
        public List<GameAddOn> SelectedAddOns
        {
            get { return _selectedAddOns; }
            set
            {
                // Unlike most setters here, this raises the notification even when the same list
                // is assigned.
                _selectedAddOns = value;
                this.RaisePropertyChanged("SelectedAddOns");
            }
        }

        /// <summary>
        /// The bound parameter is expected to be the list control's selected items as an IList; see
        /// AddOnSelectionChanged.
        /// </summary>
        public RelayCommand<object> SelectionChanged
        {
            get
            {
                if (selectionChangedCommand == null)
                {
                    selectionChangedCommand = new RelayCommand<object>(AddOnSelectionChanged);
                }
                return selectionChangedCommand;
            }
        }
        public bool CanDownload
        {
            get { return canDownload; }
            set
            {
                // Always raises the notification, so rebinding refreshes even when the value is
                // unchanged.
                canDownload = value;
                this.RaisePropertyChanged("CanDownload");
            }
        }
        public ICommand DownloadCommand
        {
            get
            {
                if (downloadCommand == null)
                {
                    // Created on first read and then reused; no can-execute predicate is given, so
                    // the command is always enabled and the view binds CanDownload separately.
                    downloadCommand = new RelayCommand(() => QueueDownload());
                }
                return downloadCommand;
            }
        }
        public ICommand SearchCommand
        {
            get
            {
                if (searchCommand == null)
                {
                    searchCommand = new RelayCommand(() => Search());
                }
                return searchCommand;
            }
        }
        public ICommand ClearCommand
        {
            get
            {
                if (clearCommand == null)
                {
                    clearCommand = new RelayCommand(() => ClearSelection());
                }
                return clearCommand;
            }
        }
        public RelayCommand<string> MenuItemClickCommand
        {
            get
            {
                if (menuCommand == null)
                {
                    // Each menu item passes its name as the parameter: "Support", "LogOut" or
                    // "Exit".
                    menuCommand = new RelayCommand<string>(param => MenuItemClicked(param));
                }
                return menuCommand;
            }
        }
        public RelayCommand<object> NavigateCommand
        {
            get
            {
                if (navigateCommand == null)
                {
                    navigateCommand = new RelayCommand<object>(param => Navigate(param));
                }
                return navigateCommand;
            }
        }

        public bool IsModsChecked
        {
            get { return isModsChecked; }
            set { 
                if (isModsChecked != value)
                {
                    isModsChecked = value;
                    this.RaisePropertyChanged("IsModsChecked");
                }
            }
        }
        public bool IsMapsChecked
        {
            get { return isMapsChecked; }
            set { 
                if (isMapsChecked != value) 
                {
                    isMapsChecked = value;
                    this.RaisePropertyChanged("IsMapsChecked");
                }
            }
        }
        /// <summary>
        /// The argument is only tested for null and never stored; a non-null value skips the login
        /// dialog and leaves the shared static User as it was.
        /// </summary>
        public GameInfoViewModel(UserInfo user = null)
        {
            if (user == null)
            {
                this.ShowLogin();
            }
            this.processor = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            // On 64-bit Windows, uninstall entries of 32-bit programs appear under Wow6432Node, so
            // that branch is used whenever the architecture is not "x86".
            if (processor.Equals("x86"))
            {
                this.regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            }
            else
            {
                this.regPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
            }
        }

        
        /// <summary>
        /// Needs User to be set, because its name and password become the request credentials.
        /// While CurrentGame is null it requests the game list; otherwise it requests that game's
        /// add-ons of one category. Example: Id 7 with mods checked gives AddOnUri +
        /// "7&amp;category__name=mod&amp;format=json".
        /// </summary>
        public void LoadGameList()
        {
            this.client = new WebClient();
            client.UseDefaultCredentials = true;
            client.Credentials = new NetworkCredential(User.UserName, User.Password);
            Uri uri;
            if (CurrentGame == null)
            {
                uri = new Uri(ApplicationConstants.GameUri);
            }
            else
            {
                String url = ApplicationConstants.AddOnUri + CurrentGame.Id
                                        + (IsModsChecked ? "&category__name=mod&format=json" : "&category__name=map&format=json");
                uri = new Uri(url);
            }

            // A new client is created on each call and the handler is attached to that client
            // alone, so each load raises exactly one completion.
            client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(DownloadGameInfoStringCompleted);
            client.DownloadStringAsync(uri);
        }
        /// <summary>
        /// Both branches read the response's "objects" array. The branch is chosen by CurrentGame
        /// at the time the response arrives, not when the request was made. Cancelled or failed
        /// requests are ignored, and the lists keep their old contents.
        /// </summary>
        private void DownloadGameInfoStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
            {
                String result = e.Result;
                JObject json = JObject.Parse(result);
                if (CurrentGame == null)
                {
                    String objects = json.SelectToken("objects").ToString();
                    this._gameList = JsonConvert.DeserializeObject<List<GameInfo>>(objects);
                    this.AddtoSupportedGames(_gameList);
                }
                else
                {
                    String objects = json.SelectToken("objects").ToString();
                    this._addonsList = JsonConvert.DeserializeObject<List<GameAddOn>>(objects);
                    this.AddtoSupportedAddOns(_addonsList);
                }

            }
        }
        /// <summary>
        /// Replaces the whole list, so a second load of the game list shows each game once.
        /// </summary>
        private void AddtoSupportedGames(List<GameInfo> gameList)
        {
            this._supportedGames.Clear();
            foreach (GameInfo game in gameList)
            {
                this._supportedGames.Add(game);
            }
        }
        /// <summary>
        /// Does nothing until a game is selected. The add-on request runs asynchronously, so the
        /// selection and registry check below finish before the new add-ons arrive.
        /// </summary>
        public void Search()
        {
            Status = null;
            if (CurrentGame != null)
            {
                this.LoadGameList();
                if (this.SelectedAddOns != null)
                {
                    this.SelectedAddOns.Clear();
                }
                this.regKey = regPath + CurrentGame.Reg_Name;
                RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey);
                // A game counts as installed only if its uninstall subkey exists under regPath.
                CurrentGame.IsAvailable = (key != null);
                // The selection was just cleared, so this sets CanDownload to false;
                // AddOnSelectionChanged turns it back on.
                CanDownload = CurrentGame.IsAvailable && SelectedAddOns.Count > 0;
            }
        }
        /// <summary>
        /// Parses the "objects" array in the same way as the add-on branch of
        /// DownloadGameInfoStringCompleted, then replaces SupportedAddOns.
        /// </summary>
        private void DownloadAddonInfoCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
            {
                String result = e.Result;
                JObject json = JObject.Parse(result);
                String objects = json.SelectToken("objects").ToString();
                this._addonsList = JsonConvert.DeserializeObject<List<GameAddOn>>(objects);
                this.AddtoSupportedAddOns(_addonsList);
            }
        }
        /// <summary>
        /// Links each add-on to the game that is current when the list arrives. The progress text
        /// and ExtractMod later read ParentGame. ModUri is built from the Id: Id 42 gives BaseUri +
        /// "mods/42/".
        /// </summary>
        private void AddtoSupportedAddOns(List<GameAddOn> addonList)
        {
            SupportedAddOns.Clear();
            foreach (GameAddOn addon in addonList)
            {
                addon.ParentGame = CurrentGame;
                addon.ModUri = new Uri(ApplicationConstants.BaseUri + "mods/" + addon.Id + "/");
                this._supportedAddOns.Add(addon);
            }
        }
        /// <summary>
        /// Empties the list in place, without raising a notification and without changing
        /// CanDownload.
        /// </summary>
        private void ClearSelection()
        {
            if (this.SelectedAddOns != null)
            {
                this.SelectedAddOns.Clear();
            }
        }

        /// <summary>
        /// Whether a chain is running is captured before anything is enqueued, so a running chain
        /// is never started a second time. Example: with an idle queue and two selected add-ons,
        /// both are enqueued, QueueStatus reads "2 items queued." and DownloadAddOn starts the
        /// first. While a download is running, new items are only appended, and the completion
        /// handler picks them up.
        /// </summary>
        public void QueueDownload()
        {
            bool downloadRunning = _downloadQueue.Count > 0 || CurrentAddOn != null;
            foreach (GameAddOn addon in this.SelectedAddOns)
            {
                // Duplicates are found by Id, in the queue and for the item in progress.
                if ((_downloadQueue.Count > 0 && _downloadQueue.FirstOrDefault(i => i.Id == addon.Id) != null) || (currentAddOn != null && currentAddOn.Id == addon.Id))
                {
                    // One message box appears for each duplicate, and the remaining selected items
                    // are still processed.
                    MessageBox.Show("Item is already queued for download", "Game Mod Downlaoder");
                    continue;
                }
                _downloadQueue.Enqueue(addon);
            }
            QueueStatus = String.Format("{0} items queued.", _downloadQueue.Count);
            if (!downloadRunning)
            {
                DownloadAddOn();
            }
        }

        /// <summary>
        /// Each call starts at most one download. The chain continues only because
        /// downloader_DownloadFileCompleted calls this method again.
        /// </summary>
        public void DownloadAddOn()
        {
            if (_downloadQueue.Count > 0)
            {
                // The count is taken before the dequeue, so it includes the item about to start.
                this.QueueStatus = String.Format("{0} items queued.", _downloadQueue.Count);
                CurrentAddOn = _downloadQueue.Dequeue();
                this.downloadPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                this.downloadPath += "\\myAddOns\\";
                if (!System.IO.Directory.Exists(downloadPath))
                {
                    System.IO.Directory.CreateDirectory(downloadPath);
                }
                // The File URL is expected to end in ".zip". For ".../files/cool_mod.zip", begin
                // is the index of the last '/', end is the index just before ".zip", and Substring
                // yields "cool_mod". This gives downloadPath ...\myAddOns\cool_mod and filename
                // ...\myAddOns\cool_mod.zip.
                int begin = CurrentAddOn.File.LastIndexOf('/');
                int end = CurrentAddOn.File.LastIndexOf(".zip") - 1;
                this.filename = CurrentAddOn.File.Substring(begin + 1, end - begin);
                this.downloadPath += this.filename;
                this.filename = this.downloadPath + ".zip";
                using (WebClient downloader = new WebClient())
                {
                    downloader.DownloadFileCompleted += downloader_DownloadFileCompleted;
                    downloader.DownloadProgressChanged += downloader_DownloadProgressChanged;
                    downloader.DownloadFileAsync(new Uri(CurrentAddOn.File), filename);
                }
            }
            else
            {
                // Clearing CurrentAddOn marks the chain as idle, so the next QueueDownload starts
                // a new one.
                QueueStatus = null;
                CurrentAddOn = null;
            }
        }

        /// <summary>
        /// Names are lower-cased first, so ToTitleCase also reformats words written all in
        /// capitals. Example output: "Downloading Some Game: Cool Mod Version 1.2 (40 % Complete)".
        /// </summary>
        void downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Status = string.Format("Downloading {0}: {1} Version {2} ({3} % Complete)",
                Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(CurrentAddOn.ParentGame.Name.ToLower()),
                Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(CurrentAddOn.Name.ToLower()),
                CurrentAddOn.Version,
                e.ProgressPercentage);
        }
        /// <summary>
        /// A failed download, like a failed install, clears CurrentAddOn and goes on with the rest
        /// of the queue.
        /// </summary>
        void downloader_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Cancellation is not checked separately; only Error selects the failure branch.
            if (e.Error != null)
            {
                Status = "Failed";
                MessageBox.Show(e.Error.Message);
                CurrentAddOn = null;
                DownloadAddOn();
            }
            else
            {
                if (ExtractMod())
                {
                    // CurrentAddOn is not cleared here; DownloadAddOn either replaces it with the
                    // next item or sets it to null.
                    Status = "Completed";
                    DownloadAddOn();
                }
                else
                {
                    Status = "Failed Installing " + CurrentAddOn.Name;
                    CurrentAddOn = null;
                    DownloadAddOn();
                }
            }
        }
        /// <summary>
        /// Unpacks the downloaded zip into the game's install folder from the registry plus the
        /// category folder. Returns true on success.
        /// </summary>
        private bool ExtractMod()
        {
            try
            {
                this.Status = "Extracting";
                // The add-on's own game sets the target.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath + CurrentAddOn.ParentGame.Reg_Name);
                if (key != null)
                {
                    // InstallLocation is the standard uninstall value that holds the game's
                    // folder.
                    Object result = key.GetValue("InstallLocation");
                    key.Close();
                    if (string.IsNullOrEmpty(result.ToString()))
                    {
                        return false;
                    }
                    else
                    {
                        // A category named "mod" in any letter case uses Mod_Path, and every other
                        // category uses Map_Path. Example: "C:\Games\X" with Mod_Path "mods" gives
                        // "C:\Games\X\mods".
                        string installPath = result + @"\" + (this.CurrentAddOn.Category.Name.ToLower() == "mod" ? CurrentAddOn.ParentGame.Mod_Path : CurrentAddOn.ParentGame.Map_Path);
                        if (!Directory.Exists(installPath))
                        {
                            Directory.CreateDirectory(installPath);
                        }
                        if (!String.IsNullOrEmpty(filename))
                        {
                            using (ZipFile zip = ZipFile.Read(filename))
                            {
                                Status = "Extracting...";
                                foreach (ZipEntry zipEntry in zip)
                                {
                                    // Entries that would resolve outside installPath, through ".."
                                    // segments or a rooted name, are skipped rather than written.
                                    if (!IsInsideFolder(installPath, zipEntry.FileName))
                                    {
                                        continue;
                                    }
                                    zipEntry.Extract(installPath, ExtractExistingFileAction.OverwriteSilently);
                                }
                            }
                            // The zip is removed only after all entries have been read; an
                            // exception in the block above leaves the zip on disk.
                            File.Delete(filename);
                        }
                        else
                        {
                            return false;
                        }
                        return true;
                    }
                }
                else
                {
                    Status = "Unable to install addon.";
                    return false;
                }
            }
            catch (Ionic.Zip.ZipException zipEx)
            {
                // Zip read errors are shown to the user, but any other exception returns false
                // without a message. The caller then reports the install failure in Status.
                MessageBox.Show(zipEx.Message);
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// The root is given exactly one trailing separator, so "C:\Games\mods" does not accept
        /// "C:\Games\mods2\a.txt". GetFullPath resolves "..", so "..\evil.dll" lands in the parent
        /// folder and fails the prefix test. A rooted entry name replaces the root in Combine and
        /// fails the same way. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string entryName)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(root, entryName));
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the folder tree at downloadPath into the install folder by replacing the path
        /// prefix, overwriting existing files, then removes downloadPath and the zip. The target is
        /// taken from regKey, the game last searched, rather than from the add-on's own ParentGame.
        /// </summary>
        private bool CopyExtractedFilesToGameDirectory()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey);
            if (key != null)
            {
                Object result = key.GetValue("InstallLocation");
                key.Close();
                if (string.IsNullOrEmpty(result.ToString()))
                {
                    return false;
                }
                else
                {
                    string installPath = result + @"\" + (this.CurrentAddOn.Category.Name.ToLower() == "mod" ? CurrentAddOn.ParentGame.Mod_Path : CurrentAddOn.ParentGame.Map_Path);
                    foreach (string dirPath in Directory.GetDirectories(downloadPath, "*", SearchOption.AllDirectories))
                    {
                        System.IO.Directory.CreateDirectory(dirPath.Replace(downloadPath, installPath));
                    }
                    foreach (string newPath in Directory.GetFiles(downloadPath, "*.*", SearchOption.AllDirectories))
                    {
                        System.IO.File.Copy(newPath, newPath.Replace(downloadPath, installPath), true);
                    }
                    Directory.Delete(downloadPath);
                    File.Delete(filename);
                    return true;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// The parameter is ignored; the support address is opened through the shell.
        /// </summary>
        private void Navigate(object parameter)
        {
            Process.Start(new ProcessStartInfo(ApplicationConstants.SupportUri));
        }
        /// <summary>
        /// Replaces SelectedAddOns in place with the items passed in, and requires CurrentGame to
        /// be set. CanDownload follows only the game's availability, so it is true for an installed
        /// game even when the selection is empty.
        /// </summary>
        private void AddOnSelectionChanged(object parameter)
        {
            System.Collections.IList items = parameter as System.Collections.IList;
            if (this.SelectedAddOns != null)
            {
                this.SelectedAddOns.Clear();
            }
            foreach (GameAddOn selectedItem in items)
            {
                this.SelectedAddOns.Add(selectedItem);
            }
            this.CanDownload = CurrentGame.IsAvailable;
        }

        /// <summary>
        /// Shows the modal login only when no user is stored. On success it reloads through
        /// LoadGameList, which fetches add-ons instead of games if a game is still selected.
        /// Cancelling shuts down the application with exit code 0.
        /// </summary>
        public void ShowLogin()
        {
            if (user == null)
            {
                Login login = new Login();
                LoginViewModel loginViewModel = new LoginViewModel();
                login.DataContext = loginViewModel;
                login.ShowDialog();
                if (loginViewModel.DialogResult.Value)
                {
                    this.User = loginViewModel.CurrentUser;
                    this.LoadGameList();
                }
                else
                {
                    System.Windows.Application.Current.Shutdown(0);
                }
            }
        }
        /// <summary>
        /// Names are matched exactly and are case-sensitive; unknown names do nothing.
        /// </summary>
        private void MenuItemClicked(string menu)
        {
            if (menu.Equals("Support"))
            {
                Process.Start(new ProcessStartInfo(ApplicationConstants.SupportUri));
            }
            if (menu.Equals("LogOut"))
            {
                // Clearing the shared user is what makes ShowLogin show the dialog again.
                this.User = null;
                this.ShowLogin();
            }
            if (menu.Equals("Exit"))
            {
                System.Windows.Application.Current.Shutdown(0);
            }
        }
    }
}
