using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RalteVio.Launcher.Tests
{
    /// <summary>One test per job, through the code as the program joins it.</summary>
    public class JobTests
    {
        public static Dictionary<string, string> V1()
        {
            // V1 and V2 share world.pak, so an update from one to the other re-downloads only the
            // files that differ.
            return new Dictionary<string, string> { { "data/world.pak", new string('w', 20000) }, { "data/old.dat", "old" }, { "notes.txt", "1.0.0" } };
        }

        public static Dictionary<string, string> V2()
        {
            return new Dictionary<string, string> { { "data/world.pak", new string('w', 20000) }, { "data/new.dat", "new" }, { "notes.txt", "1.1.0" } };
        }

        [Fact]
        public void InstallsIntoAnEmptyFolder()
        {
            using (Env env = new Env())
            {
                env.Publish("1.0.0", V1());
                env.Serve();
                UpdateResult r = env.Update();
                Assert.Equal(Outcome.Updated, r.Outcome);
                // Four files are expected: the three in V1 plus RalteVio.exe, which this test also
                // expects in the game folder.
                Assert.Equal(4, r.DownloadedFiles);
                Assert.Equal("1.0.0", new LocalState(env.GameDir).ReadVersion());
                Assert.Equal(new string('w', 20000), File.ReadAllText(env.Game("data/world.pak")));
                Assert.True(File.Exists(env.Game("RalteVio.exe")));
                Assert.False(Directory.Exists(env.Game(".launcher/staging")));
            }
        }

        [Fact]
        public void UpdateReplacesAddsAndRemovesFilesButKeepsTheUsersOwn()
        {
            using (Env env = new Env())
            {
                env.Publish("1.0.0", V1());
                env.Serve();
                env.Update();
                File.WriteAllText(env.Game("data/mine.cfg"), "user");
                env.Publish("1.1.0", V2());
                UpdateResult r = env.Update();
                Assert.Equal(Outcome.Updated, r.Outcome);
                // Only new.dat and notes.txt differ. The one deletion is old.dat, and mine.cfg
                // survives because no manifest lists it.
                Assert.Equal(2, r.DownloadedFiles);
                Assert.Equal(1, r.DeletedFiles);
                Assert.Equal("1.1.0", File.ReadAllText(env.Game("notes.txt")));
                Assert.Equal("new", File.ReadAllText(env.Game("data/new.dat")));
                Assert.False(File.Exists(env.Game("data/old.dat")));
                Assert.Equal("user", File.ReadAllText(env.Game("data/mine.cfg")));
            }
        }

        [Fact]
        public void UpToDateDownloadsNothingUntilAFileGoesMissing()
        {
            using (Env env = new Env())
            {
                env.Publish("1.0.0", V1());
                env.Serve();
                env.Update();
                UpdateResult r = env.Update();
                Assert.Equal(Outcome.UpToDate, r.Outcome);
                Assert.Equal(0, r.DownloadedFiles);
                File.Delete(env.Game("data/old.dat"));
                // With one file gone, the run reports Updated and fetches only that file.
                r = env.Update();
                Assert.Equal(Outcome.Updated, r.Outcome);
                Assert.Equal(1, r.DownloadedFiles);
            }
        }

        [Fact]
        public void RepairRestoresADamagedFileOfTheSameSize()
        {
            using (Env env = new Env())
            {
                env.Publish("1.0.0", V1());
                env.Serve();
                env.Update();
                // The damaged file keeps the same size, so only the hash check that --repair
                // requests can find it.
                File.WriteAllText(env.Game("data/world.pak"), new string('x', 20000));
                UpdateResult r = env.Update("--repair");
                Assert.Equal(Outcome.Updated, r.Outcome);
                Assert.Equal(1, r.DownloadedFiles);
                Assert.Equal(new string('w', 20000), File.ReadAllText(env.Game("data/world.pak")));
            }
        }

        [Fact]
        public void OfflineIsPlayableWhenInstalledAndBlockedWhenNot()
        {
            using (Env env = new Env())
            {
                env.Publish("1.0.0", V1());
                env.Serve();
                env.Update();
                env.StopServer();
                UpdateResult r = env.Update();
                Assert.Equal(Outcome.OfflinePlayable, r.Outcome);
                Assert.True(r.CanPlay);
                Assert.Equal("1.0.0", r.LocalVersion);

                // An empty folder with the server stopped has nothing to play, so the run ends
                // Blocked with exit code 3.
                KeyValuePair<int, string> run = Env.Launch(new[] { "--headless" }.Concat(env.Args("--game-dir", Path.Combine(env.Root, "empty"))).ToArray());
                Assert.Equal(3, run.Key);
                Assert.Contains("LAUNCHER_RESULT outcome=Blocked can_play=0", run.Value);
                Assert.Contains("LAUNCHER_MESSAGE Игра ещё не установлена", run.Value);
            }
        }

        [Fact]
        public void SelfUpdateReplacesTheLauncherAndAsksForARestart()
        {
            using (Env env = new Env())
            {
                Dictionary<string, string> files = V1();
                files["RalteVioLauncher.exe"] = "launcher 1.3.0";
                // The required launcher version is above the local 1.2.0, so the launcher is
                // replaced first and the game itself is not installed in this run.
                env.Publish("1.3.0", files, "--min-launcher", "1.3.0");
                env.Serve();
                string self = Path.Combine(env.Root, "launcher", "RalteVioLauncher.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(self));
                File.WriteAllText(self, "launcher 1.2.0");
                UpdateResult r = new Updater(LaunchArgs.Parse(env.Args()).ToOptions(self), new Env.NoUi()).Run();
                Assert.Equal(Outcome.RestartLauncher, r.Outcome);
                Assert.Equal("launcher 1.3.0", File.ReadAllText(self));
                Assert.False(File.Exists(env.Game("RalteVio.exe")));
            }
        }

        [Fact]
        public void FailedApplyIsRolledBack()
        {
            using (Env env = new Env())
            {
                env.Publish("1.0.0", V1());
                env.Serve();
                env.Update();
                env.Publish("1.1.0", V2());
                // The apply step is made to fail after two files. Updated files are then restored
                // and V1 remains playable.
                UpdateResult r = env.Update("--test-fail-apply-after", "2");
                Assert.Equal(Outcome.FailedPlayable, r.Outcome);
                Assert.Contains("Всё возвращено как было", r.Message);
                AssertRolledBackToV1(env);
            }
        }

        [Fact]
        public void CrashMidApplyIsRolledBackByTheNextRun()
        {
            using (Env env = new Env())
            {
                env.Publish("1.0.0", V1());
                env.Serve();
                env.Update();
                env.Publish("1.1.0", V2());
                KeyValuePair<int, string> crash = Env.Launch(new[] { "--headless" }.Concat(env.Args("--test-crash-apply-after", "2")).ToArray());
                // Exit code 99 marks the simulated crash. The journal it leaves behind is what
                // lets the next run roll back, even offline.
                Assert.Equal(99, crash.Key);
                Assert.True(File.Exists(env.Game(".launcher/journal.json")));
                env.StopServer();
                UpdateResult r = env.Update();
                Assert.Equal(Outcome.OfflinePlayable, r.Outcome);
                AssertRolledBackToV1(env);
            }
        }

        private static void AssertRolledBackToV1(Env env)
        {
            Assert.Equal("1.0.0", new LocalState(env.GameDir).ReadVersion());
            Assert.Equal("1.0.0", File.ReadAllText(env.Game("notes.txt")));
            Assert.True(File.Exists(env.Game("data/old.dat")));
            Assert.False(File.Exists(env.Game("data/new.dat")));
            Assert.False(File.Exists(env.Game(".launcher/journal.json")));
        }

        [Fact]
        public void ThenPlayStartsTheGameWithItsArgumentsAndGameRunningSeesIt()
        {
            using (Env env = new Env())
            {
                env.Publish("1.0.0", V1());
                env.Serve();
                env.Update();
                Assert.Equal("LAUNCHER_GAME_RUNNING 0", Env.Launch("--game-running", "--game-dir", env.GameDir).Value.Trim());
                KeyValuePair<int, string> play = Env.Launch(new[] { "--headless", "--then-play" }.Concat(env.Args("--", "-windowed", "two words")).ToArray());
                Assert.Equal(0, play.Key);
                KeyValuePair<int, string> check = Env.Launch("--game-running", "--game-dir", env.GameDir);
                Assert.Equal(10, check.Key);
                Assert.Equal("LAUNCHER_GAME_RUNNING 1", check.Value.Trim());
                // "two words" arrives as a single argument, so the quoting kept it together.
                Assert.Equal(new[] { "-windowed", "two words" }, File.ReadAllLines(env.Game("args.txt")));
            }
        }

        [Fact]
        public void RemoveGameKeepsTheLauncherAndTheUsersFiles()
        {
            using (Env env = new Env())
            {
                Dictionary<string, string> files = V1();
                files["RalteVioLauncher.exe"] = "launcher";
                env.Publish("1.0.0", files);
                env.Serve();
                env.Update();
                File.Copy(Path.Combine(Env.Bin, "RalteVioLauncher.exe"), env.Game("RalteVioLauncher.exe"), true);
                File.WriteAllText(env.Game("data/mine.cfg"), "user");
                KeyValuePair<int, string> run = Env.LaunchExe(env.Game("RalteVioLauncher.exe"), "--remove-game");
                Assert.Equal(0, run.Key);
                Assert.Equal("LAUNCHER_REMOVE deleted=6 failed=0", run.Value.Trim());
                // Only the launcher copy and the user's own file remain.
                Assert.Equal(new[] { env.Game("RalteVioLauncher.exe"), env.Game("data/mine.cfg") }.OrderBy(f => f),
                    Directory.GetFiles(env.GameDir, "*", SearchOption.AllDirectories).OrderBy(f => f));
            }
        }

        [Fact]
        public void BadArgumentsExitWith64()
        {
            // A non-numeric --wait-pid is a bad argument.
            Assert.Equal(64, Env.Launch("--headless", "--wait-pid", "x").Key);
        }

        [Fact]
        public void WindowReachesAPlayableResultWithPlayEnabled()
        {
            using (Env env = new Env())
            {
                env.Publish("1.0.0", V1());
                env.Serve();
                LauncherForm form = null;
                bool playEnabled = false;
                string shown = null;
                Thread ui = new Thread(delegate()
                {
                    try
                    {
                        form = new LauncherForm(LaunchArgs.Parse(env.Args()));
                        DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                        // A Forms timer ticks on the window thread, so the controls can be read
                        // there.
                        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                        timer.Tick += delegate
                        {
                            playEnabled = All<Button>(form).First(b => b.Text == "Играть").Enabled;
                            shown = string.Join(" | ", All<Label>(form).Select(l => l.Text));
                            // If the deadline hits while the update is running, Close becomes a
                            // cancel, and the window closes when Run returns.
                            if (playEnabled || DateTime.UtcNow > deadline) { timer.Stop(); form.Close(); }
                        };
                        timer.Start();
                        Application.Run(form);
                    }
                    catch (Exception ex) { shown = ex.ToString(); }
                });
                // WinForms needs an STA thread.
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                // A timed Join can return early under Mono, so it is waited for in steps.
                for (DateTime end = DateTime.UtcNow.AddSeconds(90); !ui.Join(500) && DateTime.UtcNow < end; ) { }
                // The window thread must have ended within 90 s.
                Assert.False(ui.IsAlive);
                Assert.True(playEnabled, shown);
                // An Updated result maps to exit code 0.
                Assert.Equal(0, form.ExitCode);
                Assert.Equal("1.0.0", new LocalState(env.GameDir).ReadVersion());
            }
        }

        private static IEnumerable<T> All<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T) yield return (T)c;
                // The search recurses because the buttons sit inside the bottom panel, not on the
                // form itself.
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }
    }
}
