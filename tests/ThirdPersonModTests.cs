/*
 * Drives ThirdPersonMod through the Host stub with typed commands, then checks the camera it
 * leaves among live objects and the TOML settings written to disk. Each test runs in a fresh
 * temporary working directory because the settings path is relative, and console output goes into
 * a buffer so log lines can be asserted. The Host constructor initialises the mod and saves, so
 * the settings file already holds the defaults before each test body runs.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Stubs;
using Tomlet;
using Tomlet.Models;
using UnityEngine;
using Xunit;

namespace ThirdPerson.Tests
{
    // Each test starts the game, as the host does, in a new game folder.
    public class ThirdPersonModTests
    {
        private const string SettingsFile = "UserData/MelonPreferences.cfg";
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// Not readonly because the settings test swaps in a second Host to imitate restarting the
        /// game.
        /// </summary>
        private Host _host;

        public ThirdPersonModTests()
        {
            // xUnit builds a new instance per test, so each test gets its own settings file.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Console.SetOut(_log);
            _host = new Host(typeof(ThirdPersonMod).Assembly);
        }

        /// <summary>
        /// The results are ignored, so a bad command just prints the usage line and commands after
        /// 'quit' still run.
        /// </summary>
        private void Run(params string[] commands)
        {
            foreach (string command in commands)
                _host.Run(command);
        }

        /// <summary>
        /// Null when the mod has no camera; SingleOrDefault throws if two cameras share the name.
        /// </summary>
        private static Camera ThirdPersonCamera() =>
            UnityEngine.Object.FindObjectsOfType<Camera>().SingleOrDefault(c => c.gameObject.name == "DalrenoThirdPersonCamera");

        private static TomlTable Saved() => TomlParser.ParseFile(SettingsFile).GetSubTable("ThirdPerson");

        private static void Near(float x, float y, float z, Vector3 actual)
        {
            Assert.Equal(x, actual.x, 2);
            Assert.Equal(y, actual.y, 2);
            Assert.Equal(z, actual.z, 2);
        }

        [Fact]
        public void SettingsAreCreatedFromDefaultsAndReadBackOnTheNextStart()
        {
            Assert.False(Saved().GetBoolean("Enabled"));
            Assert.Equal(3f, Saved().GetFloat("CameraDistance"));

            Run("press Third Person View", "press Distance +", "quit");
            // The restart reads the saved file, so the view is back on at distance 3.1; with the
            // head at z 0 facing +Z, the camera sits at z -3.1.
            _host = new Host(typeof(ThirdPersonMod).Assembly);
            Run("wait 1");
            Near(0f, 2.05f, -3.1f, ThirdPersonCamera().transform.position);
        }

        [Fact]
        public void BoneMenuPageIsBuiltOnceWithItsEightElements()
        {
            Run("wait 1");

            Assert.Equal(8, Assert.Single(Page.Root.Pages).Elements.Count);
        }

        [Fact]
        public void ViewOnMakesACameraBehindTheHeadThatFollowsItAndOffRemovesIt()
        {
            Run("press Third Person View", "wait 2");
            Camera camera = ThirdPersonCamera();
            Near(0f, 2.05f, -3f, camera.transform.position);
            // This is a pitch of about 15 degrees down: sin 15° ≈ 0.259 and cos 15° ≈ 0.966.
            Near(0f, -0.258f, 0.966f, camera.transform.forward);
            Assert.Equal(StereoTargetEyeMask.None, camera.stereoTargetEye);
            Assert.Equal(100f, camera.depth);
            Assert.True(Saved().GetBoolean("Enabled"));

            // Yaw 90 turns the head's forward to +X, so 3 m behind a head at x 1 is x -2.
            Run("head 1 1.7 0 90", "wait 2");
            Near(-2f, 2.05f, 0f, camera.transform.position);

            Run("press Third Person View");
            Assert.Null(ThirdPersonCamera());
            Assert.False(Saved().GetBoolean("Enabled"));
        }

        [Fact]
        public void SlidersMoveTheCameraAndAreSaved()
        {
            Run("press Third Person View", "press Distance +", "press Height +", "press Shoulder Offset +", "wait 2");

            // Each slider moves one step: distance 3.1 gives z -3.1, height lifts y by 0.05, and
            // shoulder offset shifts x to the right, which is +X when facing +Z.
            Near(0.05f, 2.1f, -3.1f, ThirdPersonCamera().transform.position);
            Assert.Equal(3.1f, Saved().GetFloat("CameraDistance"), 3);
            Assert.Equal(0.05f, Saved().GetFloat("ShoulderOffset"), 3);
        }

        [Fact]
        public void FollowPlayerHeightOffKeepsTheCameraHeightWhileTheHeadRises()
        {
            // One press turns height following off, and the head then rises 0.5 m while y stays at
            // 2.05.
            Run("press Third Person View", "wait 1", "press Follow Player Height", "head 0 2.2 0 0", "wait 2");
            Assert.Equal(2.05f, ThirdPersonCamera().transform.position.y, 2);
            Assert.False(Saved().GetBoolean("FollowPlayerHeight"));

            Run("press Follow Player Height", "wait 2");
            Assert.Equal(2.55f, ThirdPersonCamera().transform.position.y, 2);
        }

        [Fact]
        public void ResetRestoresAndSavesTheDefaults()
        {
            // Read right after construction, so the reset must write back these exact defaults,
            // byte for byte.
            string defaults = File.ReadAllText(SettingsFile);
            Run("press Distance +", "press Height -", "press Shoulder Offset +", "press Smoothing -", "press Follow Player Height", "press Reset Camera Settings");

            Assert.Equal(defaults, File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void ListCamerasLogsEachCamera()
        {
            Run("press Third Person View", "wait 1", "press List Cameras in Log");

            Assert.Contains("Camera: Head | Stereo: True | Depth: 0", _log.ToString());
            Assert.Contains("Camera: DalrenoThirdPersonCamera | Stereo: False | Depth: 100", _log.ToString());
        }

        [Fact]
        public void SceneLoadTurnsTheViewOffSavesItAndRemovesTheCamera()
        {
            Run("press Third Person View", "wait 1", "scene 3 Hub", "wait 2");

            Assert.Null(ThirdPersonCamera());
            Assert.False(Saved().GetBoolean("Enabled"));
        }

        [Fact]
        public void UnloadingRemovesTheCamera()
        {
            Run("press Third Person View", "wait 1", "quit");

            Assert.Null(ThirdPersonCamera());
        }

        [Fact]
        public void CameraWaitsWhileThereIsNoHeadAndRetriesOnceASecond()
        {
            var rig = Player.RigManager;
            Player.RigManager = null;
            Run("press Third Person View", "wait 0.5");
            Assert.Null(ThirdPersonCamera());

            Player.RigManager = rig;
            // The press lands near 1/60 s; at 54 frames (0.9 s) no retry has run, and at 66 frames
            // (1.1 s) one has.
            Run("wait 0.4");
            Assert.Null(ThirdPersonCamera());
            Run("wait 0.2");
            Assert.NotNull(ThirdPersonCamera());
        }

        [Fact]
        public void SmoothingEasesTheCameraInAndZeroSnapsIt()
        {
            // 'wait 0.0167' rounds to one frame; the target moves from z -3 to z -2, and one frame
            // covers only 12 to 13 cm of that gap.
            Run("press Third Person View", "wait 1", "head 0 1.7 1 0", "wait 0.0167");
            Assert.InRange(ThirdPersonCamera().transform.position.z, -2.88f, -2.87f);

            // Sixteen steps reach the lowest smoothing, after which one frame lands the camera on
            // z -1.
            Run(Enumerable.Repeat("press Smoothing -", 16).ToArray());
            Run("head 0 1.7 2 0", "wait 0.0167");
            Assert.Equal(-1f, ThirdPersonCamera().transform.position.z, 3);
        }
    }
}
