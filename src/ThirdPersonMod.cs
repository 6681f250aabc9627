/*
 * Adds a separate screen camera that follows the player's physics head from behind, controlled
 * from a BoneMenu page and persisted through MelonPreferences. OnInitializeMelon creates the
 * preference entries, and OnUpdate polls each frame until BoneMenu is ready, then builds the page
 * once. While enabled, OnLateUpdate creates the camera, retrying at most once per second, and
 * afterwards moves it toward a target computed from the head every frame. Toggling off, scene
 * loads, update or creation errors, and unloading all go through DestroyThirdPersonCamera, which
 * also clears the free-height anchor shared with the height-mode logic.
 */
using System;
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;
using MelonLoader;
using RigManager = Il2CppSLZ.Marrow.RigManager;

[assembly: MelonInfo(typeof(ThirdPerson.ThirdPersonMod), "ThirdPerson", "1.0.0", "Dalreno")]

namespace ThirdPerson
{
    public class ThirdPersonMod : MelonMod
    {
        private static readonly Color MenuColor = Color.cyan;

        // Preferences
        private MelonPreferences_Category _settings;
        /// <summary>
        /// Entries are read live on every update, so slider changes take effect on the next frame
        /// without rebuilding the camera.
        /// </summary>
        private MelonPreferences_Entry<bool> _enabledPreference;
        private MelonPreferences_Entry<bool> _followPlayerHeightPreference;
        private MelonPreferences_Entry<float> _distancePreference;
        private MelonPreferences_Entry<float> _heightPreference;
        private MelonPreferences_Entry<float> _shoulderPreference;
        private MelonPreferences_Entry<float> _smoothingPreference;

        // State
        private bool _enabled;
        /// <summary>
        /// Set only after every menu item is created without an exception, so a failed setup is
        /// attempted again on the next frame.
        /// </summary>
        private bool _menuBuilt = false;

        // Camera
        private Camera _thirdPersonCamera;
        private GameObject _cameraObject;
        /// <summary>
        /// Vertical anchor for free-height mode. It is cleared whenever the camera is destroyed,
        /// the view is turned on or settings are reset, so the next update captures it again.
        /// </summary>
        private bool _hasFreeHeightBase = false;
        private float _freeHeightBase = 0f;
        /// <summary>
        /// Measured in unscaled time; zero lets the next OnLateUpdate try creation at once.
        /// </summary>
        private float _nextCameraAttempt = 0f;

        // Camera target: distance below real head level.
        private const float TargetHeightBelowHead = 0.45f;

        public override void OnInitializeMelon()
        {
            // The second argument of each CreateEntry is the default used when no saved value
            // exists.
            _settings = MelonPreferences.CreateCategory("ThirdPerson");
            _enabledPreference = _settings.CreateEntry("Enabled", false);
            _followPlayerHeightPreference = _settings.CreateEntry("FollowPlayerHeight", true);
            _distancePreference = _settings.CreateEntry("CameraDistance", 3.0f);
            _heightPreference = _settings.CreateEntry("CameraHeight", 0.8f);
            _shoulderPreference = _settings.CreateEntry("ShoulderOffset", 0.0f);
            _smoothingPreference = _settings.CreateEntry("Smoothing", 8.0f);

            _enabled = _enabledPreference.Value;

            LoggerInstance.Msg($"ThirdPerson initialized. Enabled: {_enabled}");

            if (_enabled)
            {
                LoggerInstance.Msg("Waiting for player and camera initialization.");
            }
        }

        public override void OnUpdate()
        {
            // The root page can be null early in startup; once the menu is built, this check ends
            // every later call after one bool test.
            if (_menuBuilt || BoneLib.BoneMenu.Page.Root == null)
                return;

            try
            {
                Page root = BoneLib.BoneMenu.Page.Root;

                Page page = root.CreatePage("ThirdPerson", MenuColor, 0, true);

                page.CreateBool("Third Person View", Color.green, _enabled, OnToggleChanged);

                // Arguments after the color are start value, step, minimum and maximum: Distance
                // moves in 0.1 steps between 0.5 and 10.
                page.CreateFloat("Distance", MenuColor, _distancePreference.Value, 0.1f, 0.5f, 10f,
                    value => SavePreference(_distancePreference, value));

                page.CreateFloat("Height", MenuColor, _heightPreference.Value, 0.05f, -2f, 4f,
                    value => SavePreference(_heightPreference, value));

                page.CreateFloat("Shoulder Offset", MenuColor, _shoulderPreference.Value, 0.05f, -2f, 2f,
                    value => SavePreference(_shoulderPreference, value));

                page.CreateFloat("Smoothing", MenuColor, _smoothingPreference.Value, 0.5f, 0f, 20f,
                    value => SavePreference(_smoothingPreference, value));

                page.CreateBool("Follow Player Height", MenuColor, _followPlayerHeightPreference.Value,
                    OnFollowHeightChanged);

                page.CreateFunction("Reset Camera Settings", Color.yellow, ResetCameraSettings);
                page.CreateFunction("List Cameras in Log", Color.yellow, LogCameraNames);

                _menuBuilt = true;
                LoggerInstance.Msg("ThirdPerson BoneMenu page created.");
            }
            catch (Exception ex)
            {
                LoggerInstance.Error($"BoneMenu setup failed: {ex}");
            }
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // When the view is already off, nothing is changed or saved.
            if (!_enabled)
                return;

            // Start disabled when joining a server or loading a scene.
            _enabled = false;
            // Writing the preference as well keeps a restart from coming back in third person.
            _enabledPreference.Value = false;
            DestroyThirdPersonCamera();

            try
            {
                MelonPreferences.Save();
            }
            catch (Exception ex)
            {
                LoggerInstance.Error($"Could not save camera-off state after joining: {ex}");
            }

            LoggerInstance.Msg($"Third-person camera disabled after scene loaded: {sceneName} ({buildIndex}).");
        }

        private void OnToggleChanged(bool value)
        {
            _enabled = value;
            SavePreference(_enabledPreference, value);

            LoggerInstance.Msg($"Third Person View: {value}. Settings saved.");

            if (!value)
            {
                DestroyThirdPersonCamera();
                LoggerInstance.Msg("Third-person camera disabled.");
            }
            else
            {
                // No camera is built here; clearing the throttle lets the next OnLateUpdate create
                // it immediately instead of waiting up to one second.
                _nextCameraAttempt = 0f;
                _hasFreeHeightBase = false;
                LoggerInstance.Msg("Third-person view requested.");
            }
        }

        private void OnFollowHeightChanged(bool value)
        {
            if (!value && _thirdPersonCamera != null)
            {
                // When switching to free height mode, keep the current vertical camera position.
                _freeHeightBase = _thirdPersonCamera.transform.position.y - _heightPreference.Value;
                _hasFreeHeightBase = true;
            }

            // With no camera yet, no anchor is taken here; UpdateCameraPosition captures one on
            // its first free-height frame.
            SavePreference(_followPlayerHeightPreference, value);
        }

        public override void OnLateUpdate()
        {
            if (!_enabled)
                return;

            if (_thirdPersonCamera == null)
            {
                TryCreateCamera();
                // Returning keeps this frame from smoothing as well, since creation already
                // snapped the camera into place.
                return;
            }

            try
            {
                Transform head = GetPlayerHead();
                // If the rig is not spawned, the camera stays where it is for this frame.
                if (head == null)
                    return;

                UpdateCameraPosition(head);
            }
            catch (Exception ex)
            {
                LoggerInstance.Error($"Camera update failed: {ex}");
                // _enabled stays true, so creation is tried again after the one-second throttle.
                DestroyThirdPersonCamera();
            }
        }

        private Transform GetPlayerHead()
        {
            RigManager rig = Player.RigManager;

            // Null signals "player not ready" to both callers.
            if (rig == null || rig.physicsRig == null)
                return null;

            return rig.physicsRig.m_head;
        }

        private void TryCreateCamera()
        {
            if (Time.unscaledTime < _nextCameraAttempt)
                return;

            // The next allowed time is set before any check, so attempts without a head or with an
            // exception also wait a second. Unscaled time keeps retries running when the time
            // scale is zero.
            _nextCameraAttempt = Time.unscaledTime + 1.0f;

            Transform head = GetPlayerHead();
            if (head == null)
                return;

            try
            {
                // Camera.main may be null; the new camera then keeps Unity's default settings.
                var sourceCamera = Camera.main;

                _cameraObject = new GameObject("DalrenoThirdPersonCamera");
                _thirdPersonCamera = _cameraObject.AddComponent<Camera>();

                if (sourceCamera != null)
                {
                    _thirdPersonCamera.CopyFrom(sourceCamera);
                }

                // Important for VR:
                // Do not let the screen camera render stereo eye textures.
                _thirdPersonCamera.stereoTargetEye = StereoTargetEyeMask.None;
                // A null target texture makes it render to the screen, and depth 100 draws it
                // after any camera of lower depth.
                _thirdPersonCamera.targetTexture = null;
                _thirdPersonCamera.nearClipPlane = 0.1f;
                _thirdPersonCamera.depth = 100f;
                _thirdPersonCamera.enabled = true;

                // Matches the target height used at creation, so a later switch to free mode
                // starts level with the head.
                _freeHeightBase = head.position.y - TargetHeightBelowHead;
                _hasFreeHeightBase = true;

                // Snapping avoids a visible glide from the world origin, where the new object
                // starts.
                UpdateCameraPosition(head, true);

                LoggerInstance.Msg("Third-person camera created.");
            }
            catch (Exception ex)
            {
                LoggerInstance.Error($"Could not create camera: {ex}");
                DestroyThirdPersonCamera();
            }
        }

        private void UpdateCameraPosition(Transform head, bool snap = false)
        {
            if (_thirdPersonCamera == null || head == null)
                return;

            // Look toward where the player is facing, but without tilting the camera up/down.
            Vector3 lookForward = Vector3.ProjectOnPlane(head.forward, Vector3.up);

            // A head facing straight up or down projects to almost nothing; world forward is used
            // so Normalize and LookRotation get a usable direction.
            if (lookForward.sqrMagnitude < 0.001f)
                lookForward = Vector3.forward;

            lookForward.Normalize();

            // Cross(up, forward) with forward +Z gives +X, so a positive shoulder offset moves the
            // camera to the player's right.
            Vector3 shoulderRight = Vector3.Cross(Vector3.up, lookForward).normalized;

            // Level target, now moved down by TargetHeightBelowHead.
            Vector3 horizontalTarget =
                head.position - Vector3.up * TargetHeightBelowHead;

            bool followHeight = _followPlayerHeightPreference.Value;

            if (followHeight)
            {
                // Clearing the anchor in follow mode means a later switch to free mode captures
                // the camera's current height.
                _hasFreeHeightBase = false;
            }
            else if (!_hasFreeHeightBase)
            {
                _freeHeightBase = _thirdPersonCamera.transform.position.y - _heightPreference.Value;
                _hasFreeHeightBase = true;
            }

            // Follow mode example: head y 1.7 gives a target of 1.25, and height 0.8 puts the
            // camera at y 2.05.
            float baseY = followHeight
                ? horizontalTarget.y + _heightPreference.Value
                : _freeHeightBase + _heightPreference.Value;

            // Only x and z are kept from this sum: with forward +Z, distance 3 and shoulder 0, the
            // camera sits 3 units behind the target on Z.
            Vector3 desiredPosition =
                horizontalTarget
                - lookForward * _distancePreference.Value
                + shoulderRight * _shoulderPreference.Value;

            desiredPosition.y = baseY;

            // In free mode the camera aims at the anchor height, so the downward viewing angle
            // stays fixed while the player crouches or climbs.
            Vector3 focusPoint = followHeight
                ? horizontalTarget
                : new Vector3(horizontalTarget.x, _freeHeightBase, horizontalTarget.z);

            Quaternion desiredRotation =
                Quaternion.LookRotation(
                    focusPoint - desiredPosition,
                    Vector3.up
                );

            Transform cameraTransform = _thirdPersonCamera.transform;

            if (snap)
            {
                cameraTransform.SetPositionAndRotation(desiredPosition, desiredRotation);
                return;
            }

            float smoothing = _smoothingPreference.Value;
            // Frame-rate independent smoothing: smoothing 8 at 60 fps gives t = 1 − e^(−0.133) ≈
            // 0.125 per frame; zero or below snaps every frame.
            float t = smoothing <= 0f ? 1f : 1f - Mathf.Exp(-smoothing * Time.unscaledDeltaTime);

            cameraTransform.position = Vector3.Lerp(cameraTransform.position, desiredPosition, t);
            cameraTransform.rotation = Quaternion.Slerp(cameraTransform.rotation, desiredRotation, t);
        }

        private void LogCameraNames()
        {
            // The count includes this mod's own camera while it exists.
            Camera[] cameras = UnityEngine.Object.FindObjectsOfType<Camera>();
            LoggerInstance.Msg($"Found {cameras.Length} active camera(s):");

            foreach (Camera camera in cameras)
            {
                // Unity's null check also skips cameras already destroyed.
                if (camera == null)
                {
                    continue;
                }

                LoggerInstance.Msg(
                    $"Camera: {camera.gameObject.name} | Stereo: {camera.stereoEnabled} | Depth: {camera.depth}"
                );
            }

            LoggerInstance.Msg("This is a diagnostic listing. The custom third-person camera is created separately when enabled.");
        }

        private void ResetCameraSettings()
        {
            _distancePreference.Value = 3.0f;
            _heightPreference.Value = 0.8f;
            _shoulderPreference.Value = 0.0f;
            _smoothingPreference.Value = 8.0f;
            _followPlayerHeightPreference.Value = true;

            // Only this category is written. With follow height back on, the next update uses head
            // height again.
            _settings.SaveToFile(true);
            _hasFreeHeightBase = false;

            LoggerInstance.Msg("Camera settings reset. Reopen BoneMenu to see the default slider values.");
        }

        private void SavePreference<T>(MelonPreferences_Entry<T> entry, T value)
        {
            // The value is set before saving, so a failed save still changes the setting for this
            // session.
            entry.Value = value;

            try
            {
                MelonPreferences.Save();
            }
            catch (Exception ex)
            {
                LoggerInstance.Error($"Could not save preferences: {ex}");
            }
        }

        private void DestroyThirdPersonCamera()
        {
            // Destroy takes effect later in the frame; the fields are nulled at once so
            // OnLateUpdate treats the camera as gone right away.
            if (_cameraObject != null)
                UnityEngine.Object.Destroy(_cameraObject);

            _cameraObject = null;
            _thirdPersonCamera = null;
            _hasFreeHeightBase = false;
        }

        public override void OnDeinitializeMelon()
        {
            // Removes the camera object when the mod is unloaded.
            DestroyThirdPersonCamera();
        }
    }
}
