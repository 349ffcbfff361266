using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using GameModDownloader.Model;
using Microsoft.Win32;
using Xunit;

namespace GameModDownloader.Tests
{
    /// <summary>
    /// Runs GameInfoViewModel against the add-on service's stand-in. Its completion handlers run
    /// on another thread, so each result is awaited with a bounded wait.
    /// </summary>
    public class GameInfoViewModelTests : IClassFixture<AddOnServiceFixture>
    {
        /// <summary>
        /// The tests only create keys under this 32-bit view of Uninstall, and only these keys make
        /// a game count as installed.
        /// </summary>
        private const string UninstallPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        private static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // SpinUntil returns false on timeout rather than throwing, so each caller wraps it in
            // Assert.True or Assert.False.
            return SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(seconds));
        }

        private static GameInfoViewModel SignIn(string password)
        {
            // The UserInfo overload is used here, not the parameterless constructor that
            // MainWindow calls. The account that is really tested is set on User afterwards.
            GameInfoViewModel viewModel = new GameInfoViewModel(new UserInfo());
            viewModel.User = new UserInfo { UserName = "player", Password = password };
            viewModel.LoadGameList();
            return viewModel;
        }

        private static GameInfoViewModel SignedInWithGame(int index)
        {
            GameInfoViewModel viewModel = SignIn("secret");
            // The list loads asynchronously, so the game cannot be picked before both entries have
            // arrived.
            Assert.True(WaitFor(() => viewModel.SupportedGames.Count == 2));
            viewModel.CurrentGame = viewModel.SupportedGames[index];
            return viewModel;
        }

        private static void Search(GameInfoViewModel viewModel, bool mods, params string[] expected)
        {
            viewModel.IsModsChecked = mods;
            viewModel.IsMapsChecked = !mods;
            viewModel.Search();
            // ToArray takes a snapshot, so the comparison does not enumerate a collection that
            // another thread may still be adding to.
            Assert.True(WaitFor(() => viewModel.SupportedAddOns.ToArray().Select(a => a.Name).SequenceEqual(expected)));
        }

        [Fact]
        public void LoadGameListFillsSupportedGamesOnceEachTime()
        {
            GameInfoViewModel viewModel = SignIn("secret");
            Assert.True(WaitFor(() => viewModel.SupportedGames.Count == 2));
            int added = 0;
            viewModel.SupportedGames.CollectionChanged += (sender, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    Interlocked.Increment(ref added);
                }
            };
            // A second load must add exactly two more entries, not nothing and not extra, so the
            // list still reads as the same two games below.
            viewModel.LoadGameList();
            Assert.True(WaitFor(() => added == 2));

            Assert.Equal(new[] { "Quarry Quest", "Star Haulers" }, viewModel.SupportedGames.Select(g => g.Name));
            Assert.Equal("QuarryQuest", viewModel.SupportedGames[0].Reg_Name);
        }

        [Fact]
        public void LoadGameListWithAWrongPasswordLeavesTheListEmpty()
        {
            GameInfoViewModel viewModel = SignIn("wrong");
            // Absence cannot be awaited, so a short bound is waited out and the list must still be
            // empty afterwards.
            Assert.False(WaitFor(() => viewModel.SupportedGames.Count > 0, 3));
        }

        [Fact]
        public void SearchListsTheGamesAddOnsOfTheCheckedCategory()
        {
            GameInfoViewModel viewModel = SignedInWithGame(0);

            Search(viewModel, true, "Better Pickaxes", "Night Lights");
            Assert.All(viewModel.SupportedAddOns, a => Assert.Equal("mod", a.Category.Name));
            Assert.Equal("http://localhost:8765/files/better-pickaxes.zip", viewModel.SupportedAddOns[0].File);

            Search(viewModel, false, "Deep Caverns", "Sunken Valley");
            Assert.All(viewModel.SupportedAddOns, a => Assert.Same(viewModel.CurrentGame, a.ParentGame));
            // ModUri is built from BaseUri plus "mods/", the add-on's id and a slash; for example,
            // Deep Caverns gives .../mods/13/.
            Assert.Equal(new Uri(ApplicationConstants.BaseUri + "mods/13/"), viewModel.SupportedAddOns[0].ModUri);
        }

        [Fact]
        public void SearchFindsTheGameInstalledOnlyUnderTheSelectedUninstallPath()
        {
            GameInfoViewModel viewModel = SignedInWithGame(1);
            string x86Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\StarHaulers";
            try
            {
                // A key on the non-Wow6432Node path alone must leave the game unavailable.
                // IsAvailable is read right after Search, without a wait.
                Registry.LocalMachine.CreateSubKey(x86Key).Close();
                viewModel.Search();
                Assert.False(viewModel.CurrentGame.IsAvailable);

                Registry.LocalMachine.CreateSubKey(UninstallPath + "StarHaulers").Close();
                viewModel.Search();
                Assert.True(viewModel.CurrentGame.IsAvailable);
            }
            finally
            {
                // The false argument keeps a missing key from throwing, so cleanup still runs
                // after a failed assertion.
                Registry.LocalMachine.DeleteSubKey(x86Key, false);
                Registry.LocalMachine.DeleteSubKey(UninstallPath + "StarHaulers", false);
            }
        }

        [Fact]
        public void SelectionChangedSetsCanDownloadFromTheGameAndClearEmptiesIt()
        {
            GameInfoViewModel viewModel = SignedInWithGame(0);
            try
            {
                Registry.LocalMachine.CreateSubKey(UninstallPath + "QuarryQuest").Close();
                Search(viewModel, false, "Deep Caverns", "Sunken Valley");
            }
            finally
            {
                // The key is gone before the second Search below, so that Search sees the game as
                // not installed.
                Registry.LocalMachine.DeleteSubKey(UninstallPath + "QuarryQuest", false);
            }

            List<GameAddOn> maps = viewModel.SupportedAddOns.ToList();
            viewModel.SelectionChanged.Execute(maps);
            Assert.Equal(maps, viewModel.SelectedAddOns);
            Assert.True(viewModel.CanDownload);

            viewModel.ClearCommand.Execute(null);
            Assert.Empty(viewModel.SelectedAddOns);

            // With the game now uninstalled, selecting one map leaves CanDownload false; with the
            // key present, selecting two maps had made it true.
            viewModel.Search();
            viewModel.SelectionChanged.Execute(maps.Take(1).ToList());
            Assert.Single(viewModel.SelectedAddOns);
            Assert.False(viewModel.CanDownload);
        }
    }
}
