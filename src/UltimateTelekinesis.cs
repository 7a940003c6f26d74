/*
 * Turns an XR controller into a telekinesis tool inside a MelonLoader mod. Each frame OnUpdate
 * refreshes the controller, camera and menu devices, lets the world-space menu claim input while
 * it is open, and otherwise turns trigger and grip edges into grab, release and throw calls. A
 * grabbed Rigidbody is then steered in OnFixedUpdate by setting its velocity toward a point in
 * front of the controller. Its gravity flag and any disabled player-collider pairs are kept in
 * fields until RestoreGravityAndClear puts them back. Controller poses are rebuilt in world space
 * from the camera and headset poses, and settings live in MelonPreferences entries that are
 * migrated and clamped once at start and then edited and saved by the menu.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using Il2CppTMPro;

[assembly: MelonInfo(typeof(UltimateTelekinesis.UltimateTelekinesisMod), "Ultimate Telekinesis", "1.0.0", null)]

namespace UltimateTelekinesis
{
    public sealed class UltimateTelekinesisMod : MelonMod
    {
        /// <summary>
        /// Records one object/player collider pair whose collision was switched off by
        /// IgnorePlayerCollisions, so RestoreGravityAndClear can switch exactly those pairs back on
        /// and no others.
        /// </summary>
        private struct IgnoredCollision
        {
            public readonly Collider ObjectCollider;
            public readonly Collider PlayerCollider;

            public IgnoredCollision(Collider objectCollider, Collider playerCollider)
            {
                ObjectCollider = objectCollider;
                PlayerCollider = playerCollider;
            }
        }

        /// <summary>
        /// One clickable menu button: the rect used for pointer hit tests, the image recoloured on
        /// hover, its label, the callback run on a trigger click, and the colour to restore when
        /// hover moves away.
        /// </summary>
        private sealed class MenuControl
        {
            public readonly RectTransform Rect;
            public readonly Image Image;
            public readonly TextMeshProUGUI Label;
            public readonly Action Action;
            public readonly Color BaseColor;

            public MenuControl(RectTransform rect, Image image, TextMeshProUGUI label, Action action, Color baseColor)
            {
                Rect = rect;
                Image = image;
                Label = label;
                Action = action;
                BaseColor = baseColor;
            }
        }

        /// <summary>
        /// Defaults for the float preferences; MigrateLegacyDefaults swaps older stored defaults
        /// for these. MenuToggleDebounce is the minimum gap in seconds between two accepted menu
        /// open/close toggles.
        /// </summary>
        private const float DefaultMaxRange = 10f;
        private const float DefaultHoldDistance = 2.5f;
        private const float DefaultFollowStrength = 16f;
        private const float DefaultMaxFollowSpeed = 8f;
        private const float DefaultThrowSpeed = 10f;
        private const float DefaultCastRadius = 0.12f;
        private const float DefaultTriggerThreshold = 0.45f;
        private const float DefaultGripThreshold = 0.50f;
        private const float MenuToggleDebounce = 0.35f;

        private MelonPreferences_Category _preferences;
        private MelonPreferences_Entry<bool> _enabledPreference;
        private MelonPreferences_Entry<bool> _leftHandPreference;
        private MelonPreferences_Entry<bool> _gravityWhileHoldingPreference;
        private MelonPreferences_Entry<bool> _holdToGrabPreference;
        private MelonPreferences_Entry<bool> _menuLeftHandPreference;
        private MelonPreferences_Entry<int> _menuButtonPreference;
        /// <summary>
        /// Stored migration marker: 0 means legacy defaults may still be present, and 1 means
        /// MigrateLegacyDefaults has already run and returns at once.
        /// </summary>
        private MelonPreferences_Entry<int> _settingsVersionPreference;
        private MelonPreferences_Entry<float> _maxRangePreference;
        private MelonPreferences_Entry<float> _holdDistancePreference;
        private MelonPreferences_Entry<float> _followStrengthPreference;
        private MelonPreferences_Entry<float> _maxFollowSpeedPreference;
        private MelonPreferences_Entry<float> _throwSpeedPreference;
        private MelonPreferences_Entry<float> _castRadiusPreference;
        private MelonPreferences_Entry<float> _triggerThresholdPreference;
        private MelonPreferences_Entry<float> _gripThresholdPreference;

        private InputDevice _controller;
        private InputDevice _menuController;
        /// <summary>
        /// Node the grab controller is read from; RefreshController re-derives it from the
        /// left-hand preference every frame and drops the cached _controller when it changes.
        /// </summary>
        private XRNode _controllerNode = XRNode.RightHand;
        private readonly List<MenuControl> _menuControls = new List<MenuControl>();
        private bool _enabled = true;
        /// <summary>
        /// Last-frame button states used for edge detection, so grab, toggle, throw and menu
        /// actions fire once per press rather than on every frame the button stays down.
        /// </summary>
        private bool _previousTrigger = false;
        private bool _previousGrip = false;
        private bool _previousMenuButton = false;
        private readonly List<IgnoredCollision> _ignoredPlayerCollisions = new List<IgnoredCollision>();
        /// <summary>
        /// Every GameObject created for the current menu page except the cursor, destroyed as a
        /// batch when the page is rebuilt.
        /// </summary>
        private readonly List<GameObject> _menuVisuals = new List<GameObject>();
        /// <summary>
        /// Rigidbody currently being held, or null. It is set only in TryGrab and cleared only in
        /// RestoreGravityAndClear, which resets it together with the gravity flag and the ignored
        /// collisions.
        /// </summary>
        private Rigidbody _heldBody;
        /// <summary>
        /// Grab point in the held body's local space, so the spot that was hit keeps being pulled
        /// toward the hold point even as the body rotates.
        /// </summary>
        private Vector3 _localGrabPoint = Vector3.zero;
        /// <summary>
        /// Gravity setting the body had before it was grabbed, put back when the hold ends.
        /// </summary>
        private bool _originalUseGravity = true;
        private bool _gravityWhileHolding = false;
        private bool _loggedControllerWarning = false;
        private bool _loggedCollisionIntegrationWarning = false;
        private Transform _cameraTransform;
        private Camera _gameplayCamera;
        private GameObject _menuObject;
        private RectTransform _menuRect;
        private RectTransform _cursorRect;
        private Image _cursorImage;
        private TextMeshProUGUI _statusText;
        /// <summary>
        /// Control under the menu pointer, highlighted and clicked by the trigger; cleared whenever
        /// the page is rebuilt or the pointer loses the panel.
        /// </summary>
        private MenuControl _hoveredControl;
        private bool _previousMenuTrigger = false;
        /// <summary>
        /// Earliest Time.time at which the menu button may toggle the menu again.
        /// </summary>
        private float _nextMenuToggleTime = 0f;
        /// <summary>
        /// Time at which the hand pose first went missing during a hold, or -1 while the pose is
        /// available; drives the 0.5 second grace period in UpdateHeldObject.
        /// </summary>
        private float _poseLostSince = -1f;
        /// <summary>
        /// Earliest Time.time for the next status text refresh, spacing updates 0.15 seconds apart.
        /// </summary>
        private float _nextStatusUpdateTime = 0f;
        /// <summary>
        /// Short description of the most recent grab, release, throw or failure, shown in the
        /// status text and the log snapshot.
        /// </summary>
        private string _lastAction = "Ready";
        /// <summary>
        /// Selected menu tab: 0 core, 1 controls, 2 physics, and any other value the status page.
        /// </summary>
        private int _menuPage = 0;

        /// <summary>
        /// Preferences must exist before the first OnUpdate, because RefreshController and
        /// UpdateMenu read several of them without null checks.
        /// </summary>
        public override void OnInitializeMelon()
        {
            InitializePreferences();

            MelonLogger.Msg("Initialized. Open the in-game Nebula menu with the configured controller button.");
        }

        /// <summary>
        /// Creates or loads each entry, migrates old defaults before clamping so a migrated value
        /// is also range-checked, and then copies the enabled, gravity and hand settings into the
        /// runtime fields the update loop reads. Clamping writes back through Value, so a stored
        /// MaxRange of 50, for example, becomes 20.
        /// </summary>
        private void InitializePreferences()
        {
            _preferences = MelonPreferences.CreateCategory("UltimateTelekinesis", "Ultimate Telekinesis");
            _enabledPreference = _preferences.CreateEntry<bool>("Enabled", true, "Enabled", "Turn telekinesis on or off.");
            _leftHandPreference = _preferences.CreateEntry<bool>("UseLeftHand", false, "Use left hand", "Use the left controller instead of the right controller.");
            _gravityWhileHoldingPreference = _preferences.CreateEntry<bool>("GravityWhileHolding", false, "Gravity while holding", "Allow the held object to keep its normal gravity.");
            _holdToGrabPreference = _preferences.CreateEntry<bool>("HoldToGrab", false, "Hold trigger to grab", "Hold the trigger to keep holding an object; release it to drop.");
            _menuLeftHandPreference = _preferences.CreateEntry<bool>("MenuUseLeftHand", false, "Menu hand", "Controller used to open and operate the Nebula menu.");
            _menuButtonPreference = _preferences.CreateEntry<int>("MenuButton", 1, "Menu button", "0 = primary, 1 = secondary, 2 = menu button.");
            _settingsVersionPreference = _preferences.CreateEntry<int>("SettingsVersion", 0);
            _maxRangePreference = _preferences.CreateEntry<float>("MaxRange", DefaultMaxRange);
            _holdDistancePreference = _preferences.CreateEntry<float>("HoldDistance", DefaultHoldDistance);
            _followStrengthPreference = _preferences.CreateEntry<float>("FollowStrength", DefaultFollowStrength);
            _maxFollowSpeedPreference = _preferences.CreateEntry<float>("MaxFollowSpeed", DefaultMaxFollowSpeed);
            _throwSpeedPreference = _preferences.CreateEntry<float>("ThrowSpeed", DefaultThrowSpeed);
            _castRadiusPreference = _preferences.CreateEntry<float>("CastRadius", DefaultCastRadius);
            _triggerThresholdPreference = _preferences.CreateEntry<float>("TriggerThreshold", DefaultTriggerThreshold);
            _gripThresholdPreference = _preferences.CreateEntry<float>("GripThreshold", DefaultGripThreshold);

            MigrateLegacyDefaults();

            ClampPreference(_maxRangePreference, 1f, 20f);
            ClampPreference(_holdDistancePreference, 0.5f, 10f);
            ClampPreference(_followStrengthPreference, 1f, 30f);
            ClampPreference(_maxFollowSpeedPreference, 1f, 30f);
            ClampPreference(_throwSpeedPreference, 1f, 30f);
            ClampPreference(_castRadiusPreference, 0.02f, 0.5f);
            ClampPreference(_triggerThresholdPreference, 0.1f, 0.95f);
            ClampPreference(_gripThresholdPreference, 0.1f, 0.95f);

            // Runtime copies read every frame; the menu later updates both the entry and the copy
            // together.
            _enabled = _enabledPreference.Value;
            _gravityWhileHolding = _gravityWhileHoldingPreference.Value;
            _controllerNode = _leftHandPreference.Value ? XRNode.LeftHand : XRNode.RightHand;
        }

        /// <summary>
        /// Runs only while SettingsVersion is below 1: each float still equal to its old default is
        /// moved to the new default, then the version is set to 1 and saved. A user-chosen value is
        /// left alone, so a stored MaxRange of 18 becomes 10 while 15 stays 15.
        /// </summary>
        private void MigrateLegacyDefaults()
        {
            if (_settingsVersionPreference.Value >= 1)
            {
                return;
            }

            ReplaceLegacyDefault(_maxRangePreference, 18f, DefaultMaxRange);
            ReplaceLegacyDefault(_holdDistancePreference, 3.5f, DefaultHoldDistance);
            ReplaceLegacyDefault(_followStrengthPreference, 12f, DefaultFollowStrength);
            ReplaceLegacyDefault(_maxFollowSpeedPreference, 12f, DefaultMaxFollowSpeed);
            ReplaceLegacyDefault(_throwSpeedPreference, 12f, DefaultThrowSpeed);
            ReplaceLegacyDefault(_castRadiusPreference, 0.08f, DefaultCastRadius);
            ReplaceLegacyDefault(_triggerThresholdPreference, 0.75f, DefaultTriggerThreshold);
            ReplaceLegacyDefault(_gripThresholdPreference, 0.75f, DefaultGripThreshold);

            // Marked and saved at once, so the migration does not repeat on the next start even if
            // no other save happens.
            _settingsVersionPreference.Value = 1;
            MelonPreferences.Save();
        }

        /// <summary>
        /// Mathf.Approximately tolerates tiny float differences, so a stored value only nearly
        /// equal to the legacy default is still replaced.
        /// </summary>
        private static void ReplaceLegacyDefault(MelonPreferences_Entry<float> preference, float legacyDefault, float newDefault)
        {
            if (Mathf.Approximately(preference.Value, legacyDefault))
            {
                preference.Value = newDefault;
            }
        }

        /// <summary>
        /// Writes the clamped value back into the entry; a value already in range is written back
        /// unchanged.
        /// </summary>
        private static void ClampPreference(MelonPreferences_Entry<float> preference, float min, float max)
        {
            preference.Value = Mathf.Clamp(preference.Value, min, max);
        }

        /// <summary>
        /// Per-frame input loop. The menu is updated first so that, while it is open or on the
        /// frame it is toggled, grab input is skipped, edge state is cleared and any held body is
        /// dropped. A missing controller is logged once, and the warning can reappear only after a
        /// frame with a valid controller has reset the flag.
        /// </summary>
        public override void OnUpdate()
        {
            RefreshController();
            bool menuIsOpen = UpdateMenu();

            if (!_controller.isValid || !_enabled || menuIsOpen)
            {
                _previousTrigger = false;
                _previousGrip = false;
                // Dropping the body here means OnFixedUpdate stops steering it while input is
                // suppressed.
                if (_heldBody != null)
                {
                    ReleaseHeld();
                }

                if (!_controller.isValid && !_loggedControllerWarning)
                {
                    MelonLogger.Warning(_controllerNode + " XR controller not detected. Check headset/controller tracking.");
                    _loggedControllerWarning = true;
                }
                return;
            }

            // Reset here so a later loss of the controller produces one new warning.
            _loggedControllerWarning = false;

            // Hold-to-grab mode: grab is on while the trigger is held; release the object when let go.
            // Toggle mode (default): one press grabs, the next press releases.
            bool triggerPressed = ReadButton(
                CommonUsages.trigger,
                CommonUsages.triggerButton,
                _triggerThresholdPreference.Value);
            // Grip is read for throwing; like the trigger it counts as pressed when either the
            // analog value reaches its threshold or the digital button reports down.
            bool gripPressed = ReadButton(
                CommonUsages.grip,
                CommonUsages.gripButton,
                _gripThresholdPreference.Value);

            // Hold mode: a rising trigger edge grabs only when nothing is held, and a falling edge
            // releases. If the grab attempt missed, letting go does nothing because _heldBody is
            // still null.
            if (_holdToGrabPreference.Value)
            {
                if (triggerPressed && !_previousTrigger && _heldBody == null)
                {
                    TryGrab();
                }
                else if (!triggerPressed && _previousTrigger && _heldBody != null)
                {
                    ReleaseHeld();
                }
            }
            else
            {
                // Toggle mode: only the rising edge matters, and it either grabs or releases
                // depending on whether a body is held.
                if (triggerPressed && !_previousTrigger)
                {
                    if (_heldBody == null)
                    {
                        TryGrab();
                    }
                    else
                    {
                        ReleaseHeld();
                    }
                }
            }

            // Throw acts on the grip's rising edge and only while holding; the hold then ends, so
            // in toggle mode the next trigger press grabs again.
            if (gripPressed && !_previousGrip && _heldBody != null)
            {
                ThrowHeld();
            }

            // Stored after all actions so the next frame compares against this frame's readings.
            _previousTrigger = triggerPressed;
            _previousGrip = gripPressed;
        }

        /// <summary>
        /// Steering runs on the physics step, matching the Time.fixedDeltaTime that
        /// UpdateHeldObject uses for its blending.
        /// </summary>
        public override void OnFixedUpdate()
        {
            if (_heldBody != null)
            {
                UpdateHeldObject();
            }
        }

        /// <summary>
        /// Shortcut that reads the grab controller.
        /// </summary>
        private bool ReadButton(InputFeatureUsage<float> analogUsage,
                                InputFeatureUsage<bool> buttonUsage,
                                float threshold)
        {
            return ReadButton(_controller, analogUsage, buttonUsage, threshold);
        }

        /// <summary>
        /// A button counts as pressed when either source says so: the analog axis at or above the
        /// threshold, or the digital usage reporting true. With a threshold of 0.45, a trigger
        /// value of 0.5 is pressed even while the digital button still reads false. A usage the
        /// device lacks simply contributes false.
        /// </summary>
        private static bool ReadButton(InputDevice device,
                                       InputFeatureUsage<float> analogUsage,
                                       InputFeatureUsage<bool> buttonUsage,
                                       float threshold)
        {
            bool analogPressed = device.TryGetFeatureValue(analogUsage, out float value) &&
                                 value >= threshold;
            bool digitalPressed = device.TryGetFeatureValue(buttonUsage, out bool buttonPressed) &&
                                  buttonPressed;

            return analogPressed || digitalPressed;
        }

        /// <summary>
        /// Handles the menu controller and returns whether gameplay input must be suppressed this
        /// frame. With no menu device, edge state is cleared and the result just reflects whether a
        /// menu exists. Otherwise a rising edge of the configured button, outside the debounce
        /// window, opens or closes the menu. While a menu exists, a rising trigger edge clicks the
        /// hovered control, then the pointer and status text are refreshed.
        /// </summary>
        private bool UpdateMenu()
        {
            if (!_menuController.isValid)
            {
                _previousMenuButton = false;
                _previousMenuTrigger = false;
                return _menuObject != null;
            }

            bool menuButtonPressed = ReadConfiguredMenuButton(_menuController);
            bool menuRequested = menuButtonPressed &&
                                 !_previousMenuButton &&
                                 Time.time >= _nextMenuToggleTime;

            _previousMenuButton = menuButtonPressed;

            // The debounce restarts on every accepted toggle, so opening and then closing needs at
            // least 0.35 seconds between presses.
            if (menuRequested)
            {
                _nextMenuToggleTime = Time.time + MenuToggleDebounce;
                if (_menuObject == null)
                {
                    OpenMenu();
                }
                else
                {
                    CloseMenu();
                }
            }

            // Returning menuRequested means the frame on which the menu closed, or an open attempt
            // failed, still suppresses grab input.
            if (_menuObject == null)
            {
                _previousMenuTrigger = false;
                return menuRequested;
            }

            bool triggerPressed = ReadButton(
                _menuController,
                CommonUsages.trigger,
                CommonUsages.triggerButton,
                _triggerThresholdPreference.Value);

            // The click runs before UpdateMenuPointer, so it acts on the control hovered at the
            // end of the previous frame. A click that rebuilds the page clears the hover, and the
            // pointer update just after sets it again.
            if (triggerPressed && !_previousMenuTrigger)
            {
                ActivateHoveredControl();
            }

            _previousMenuTrigger = triggerPressed;
            UpdateMenuPointer();
            UpdateMenuStatus();
            return true;
        }

        /// <summary>
        /// Maps the MenuButton preference: 0 is primary, 2 is the menu button, and 1 or any other
        /// value is secondary. A device without that usage reads as not pressed.
        /// </summary>
        private bool ReadConfiguredMenuButton(InputDevice device)
        {
            InputFeatureUsage<bool> usage;
            if (_menuButtonPreference.Value == 0)
            {
                usage = CommonUsages.primaryButton;
            }
            else if (_menuButtonPreference.Value == 2)
            {
                usage = CommonUsages.menuButton;
            }
            else
            {
                usage = CommonUsages.secondaryButton;
            }

            return device.TryGetFeatureValue(usage, out bool pressed) && pressed;
        }

        /// <summary>
        /// Builds the menu as a world-space canvas parented to the camera 0.85 units ahead of it.
        /// The 0.001 scale turns the 1000 by 1200 canvas units into a panel 1 by 1.2 world units,
        /// and all element positions are canvas units from the panel centre. Without a camera
        /// nothing is created and the reason is kept for the status line.
        /// </summary>
        private void OpenMenu()
        {
            if (_cameraTransform == null)
            {
                _lastAction = "Menu unavailable: gameplay camera not found";
                MelonLogger.Warning(_lastAction + ".");
                return;
            }

            _menuObject = new GameObject("UltimateTelekinesisNebulaMenu");
            Canvas canvas = _menuObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.worldCamera = _gameplayCamera;
            // A high sorting order raises the panel's draw order relative to other canvases.
            canvas.sortingOrder = 30000;

            // With worldPositionStays false the local values below are relative to the camera, so
            // the panel moves with it.
            _menuObject.transform.SetParent(_cameraTransform, false);
            _menuObject.transform.localPosition = new Vector3(0f, 0f, 0.85f);
            _menuObject.transform.localRotation = Quaternion.identity;
            _menuObject.transform.localScale = Vector3.one * 0.001f;

            // Adding the Canvas gave this object a RectTransform, which is fetched rather than
            // added.
            _menuRect = _menuObject.GetComponent<RectTransform>();
            _menuRect.sizeDelta = new Vector2(1000f, 1200f);

            Image background = _menuObject.AddComponent<Image>();
            background.color = new Color(0.035f, 0.025f, 0.12f, 0.97f);

            BuildMenuPage();

            // Require the trigger to be released before the first menu click counts.
            _previousMenuTrigger = ReadButton(
                _menuController,
                CommonUsages.trigger,
                CommonUsages.triggerButton,
                _triggerThresholdPreference.Value);
        }

        /// <summary>
        /// Destroying the root also destroys every child created for the page, so the lists are
        /// only cleared here. Every reference into the menu is nulled so UpdateMenuPointer and
        /// UpdateMenuStatus see no menu.
        /// </summary>
        private void CloseMenu()
        {
            if (_menuObject != null)
            {
                UnityEngine.Object.Destroy(_menuObject);
            }

            _menuObject = null;
            _menuRect = null;
            _cursorRect = null;
            _cursorImage = null;
            _statusText = null;
            _menuControls.Clear();
            _menuVisuals.Clear();
            _hoveredControl = null;
            _previousMenuTrigger = false;
        }

        /// <summary>
        /// Rebuilds the current page from scratch: the old cursor and all recorded visuals are
        /// destroyed, then decoration, header, the four tabs, the body chosen by _menuPage, the
        /// close button and footer, and the cursor are created. Settings changes call this so
        /// labels show new values. The cursor comes last so it is the final sibling and draws above
        /// the buttons, and it is handled apart because it is not in _menuVisuals.
        /// </summary>
        private void BuildMenuPage()
        {
            if (_cursorImage != null)
            {
                UnityEngine.Object.Destroy(_cursorImage.gameObject);
            }
            _cursorRect = null;
            _cursorImage = null;

            DestroyMenuVisuals();

            CreateGalaxyDecoration();
            CreateMenuText("ULTIMATE TELEKINESIS", 0f, 530f, 920f, 64f, 42f, new Color(0.56f, 0.86f, 1f, 1f), true);
            CreateMenuText(
                "NEBULA CONTROL DECK   //   QUEST EDITION",
                0f,
                482f,
                920f,
                34f,
                18f,
                new Color(0.73f, 0.68f, 1f, 1f),
                false);

            // Tab buttons set _menuPage through SelectMenuPage, which rebuilds the page.
            CreateMenuButton("CORE", -350f, 410f, 170f, 58f, () => SelectMenuPage(0));
            CreateMenuButton("CONTROLS", -115f, 410f, 205f, 58f, () => SelectMenuPage(1));
            CreateMenuButton("PHYSICS", 125f, 410f, 185f, 58f, () => SelectMenuPage(2));
            CreateMenuButton("STATUS", 350f, 410f, 170f, 58f, () => SelectMenuPage(3));

            if (_menuPage == 0)
            {
                BuildCorePage();
            }
            else if (_menuPage == 1)
            {
                BuildControlsPage();
            }
            else if (_menuPage == 2)
            {
                BuildPhysicsPage();
            }
            else
            {
                BuildStatusPage();
            }

            CreateMenuButton("CLOSE MENU", 0f, -520f, 360f, 64f, CloseMenu, new Color(0.45f, 0.17f, 0.38f, 1f));
            CreateMenuText("AIM AT A CONTROL + SQUEEZE TRIGGER TO SELECT", 0f, -570f, 920f, 30f, 16f, new Color(0.7f, 0.74f, 0.9f, 1f), false);
            CreateMenuCursor();
        }

        /// <summary>
        /// Small square marker placed by UpdateMenuPointer; raycastTarget is off so it never counts
        /// as a UI hit.
        /// </summary>
        private void CreateMenuCursor()
        {
            GameObject cursor = new GameObject("NebulaMenuCursor");
            cursor.transform.SetParent(_menuObject.transform, false);
            _cursorImage = cursor.AddComponent<Image>();
            _cursorImage.color = new Color(0.25f, 0.96f, 1f, 0.95f);
            _cursorImage.raycastTarget = false;
            _cursorRect = cursor.GetComponent<RectTransform>();
            _cursorRect.anchorMin = _cursorRect.anchorMax = new Vector2(0.5f, 0.5f);
            _cursorRect.pivot = new Vector2(0.5f, 0.5f);
            _cursorRect.sizeDelta = new Vector2(24f, 24f);
        }

        /// <summary>
        /// Scatters 36 text glyphs as background stars. The fixed seed yields the same layout on
        /// every rebuild, so switching tabs does not reshuffle them. Positions span x -450 to 450
        /// and y -520 to 520, sizes run 12 to 22 because Next excludes its upper bound, every
        /// fourth glyph is a plus sign and every third uses the first tint.
        /// </summary>
        private void CreateGalaxyDecoration()
        {
            System.Random random = new System.Random(2406);
            for (int i = 0; i < 36; i++)
            {
                float x = (float)(random.NextDouble() * 900.0 - 450.0);
                float y = (float)(random.NextDouble() * 1040.0 - 520.0);
                float size = random.Next(12, 23);
                Color color = i % 3 == 0
                    ? new Color(0.55f, 0.58f, 1f, 0.6f)
                    : new Color(0.35f, 0.82f, 0.95f, 0.43f);
                CreateMenuText(i % 4 == 0 ? "+" : ".", x, y, size * 2f, size * 2f, size, color, true);
            }
        }

        /// <summary>
        /// Core tab: power, grab mode, grab hand and release buttons, plus the status text field
        /// that UpdateMenuStatus fills. Button labels are evaluated when the page is built.
        /// </summary>
        private void BuildCorePage()
        {
            CreateMenuText("TELEKINESIS CORE", 0f, 335f, 840f, 54f, 30f, new Color(0.88f, 0.8f, 1f, 1f), true);
            CreateMenuButton(
                "POWER: " + (_enabled ? "ONLINE" : "OFFLINE"),
                0f,
                245f,
                520f,
                72f,
                () => SetTelekinesisEnabled(!_enabled),
                _enabled ? new Color(0.08f, 0.39f, 0.37f, 1f) : new Color(0.43f, 0.13f, 0.25f, 1f));
            CreateMenuButton(
                "GRAB MODE: " + (_holdToGrabPreference.Value ? "HOLD TRIGGER" : "PRESS TO TOGGLE"),
                0f,
                145f,
                620f,
                72f,
                () =>
                {
                    // Clearing _previousTrigger keeps a trigger state from the old grab mode from
                    // counting as an edge in the new one.
                    _holdToGrabPreference.Value = !_holdToGrabPreference.Value;
                    _previousTrigger = false;
                    SavePreferences();
                    BuildMenuPage();
                });
            CreateMenuButton("GRAB HAND: " + (_leftHandPreference.Value ? "LEFT" : "RIGHT"), 0f, 45f, 460f, 72f, ToggleGrabHand);
            CreateMenuButton("RELEASE HELD OBJECT", 0f, -55f, 460f, 72f, ReleaseHeld, new Color(0.4f, 0.26f, 0.12f, 1f));

            CreateMenuText(
                "Aim your selected controller at a movable object.\nGrip throws while holding.",
                0f,
                -190f,
                760f,
                100f,
                22f,
                new Color(0.81f, 0.85f, 1f, 1f),
                false);
            _statusText = CreateMenuText("", 0f, -330f, 880f, 82f, 17f, new Color(0.52f, 0.94f, 0.97f, 1f), false);
        }

        /// <summary>
        /// Controls tab: hand and button choices, hold mode, gravity, and two threshold adjusters
        /// stepping by 0.05 between 0.1 and 0.9.
        /// </summary>
        private void BuildControlsPage()
        {
            CreateMenuText("PLAYER CONTROLS", 0f, 335f, 840f, 54f, 30f, new Color(0.88f, 0.8f, 1f, 1f), true);
            CreateMenuButton("GRAB HAND: " + (_leftHandPreference.Value ? "LEFT" : "RIGHT"), 0f, 230f, 620f, 66f, ToggleGrabHand);
            CreateMenuButton(
                "MENU HAND: " + (_menuLeftHandPreference.Value ? "LEFT" : "RIGHT"),
                0f,
                140f,
                620f,
                66f,
                () =>
                {
                    _menuLeftHandPreference.Value = !_menuLeftHandPreference.Value;
                    // Clearing the device makes RefreshController look up the newly chosen hand
                    // next frame, since it reacquires the menu device only when the stored one is
                    // invalid.
                    _menuController = default;
                    SavePreferences();
                    BuildMenuPage();
                });
            CreateMenuButton(
                "MENU BUTTON: " + MenuButtonName(),
                0f,
                50f,
                620f,
                66f,
                () =>
                {
                    // Cycles 0, 1, 2, 0; clearing the previous state means the new button is
                    // judged as released before its next read.
                    _menuButtonPreference.Value = (_menuButtonPreference.Value + 1) % 3;
                    _previousMenuButton = false;
                    SavePreferences();
                    BuildMenuPage();
                });
            CreateMenuButton(
                "HOLD TRIGGER: " + (_holdToGrabPreference.Value ? "ON" : "OFF"),
                0f,
                -40f,
                620f,
                66f,
                () =>
                {
                    _holdToGrabPreference.Value = !_holdToGrabPreference.Value;
                    _previousTrigger = false;
                    SavePreferences();
                    BuildMenuPage();
                });
            CreateMenuButton(
                "GRAVITY WHILE HOLDING: " + (_gravityWhileHolding ? "ON" : "OFF"),
                0f,
                -130f,
                620f,
                66f,
                () =>
                {
                    // Also updates the held body so the change applies mid-hold;
                    // _originalUseGravity is untouched, so releasing still restores the body's own
                    // setting.
                    _gravityWhileHolding = !_gravityWhileHolding;
                    _gravityWhileHoldingPreference.Value = _gravityWhileHolding;
                    if (_heldBody != null)
                    {
                        _heldBody.useGravity = _gravityWhileHolding;
                    }
                    SavePreferences();
                    BuildMenuPage();
                });

            CreateAdjuster("TRIGGER SENSITIVITY", _triggerThresholdPreference.Value, 2, 0.1f, 0.9f, 0.05f, -245f,
                value => _triggerThresholdPreference.Value = value);
            CreateAdjuster("GRIP SENSITIVITY", _gripThresholdPreference.Value, 2, 0.1f, 0.9f, 0.05f, -340f,
                value => _gripThresholdPreference.Value = value);
        }

        /// <summary>
        /// Physics tab: one adjuster per reach and motion setting, each with its own step and the
        /// same bounds InitializePreferences clamps to.
        /// </summary>
        private void BuildPhysicsPage()
        {
            CreateMenuText("REACH & PHYSICS", 0f, 335f, 840f, 54f, 30f, new Color(0.88f, 0.8f, 1f, 1f), true);
            CreateAdjuster("GRAB RANGE (M)", _maxRangePreference.Value, 1, 1f, 20f, 1f, 230f,
                value => _maxRangePreference.Value = value);
            CreateAdjuster("HOLD DISTANCE (M)", _holdDistancePreference.Value, 1, 0.5f, 10f, 0.25f, 130f,
                value => _holdDistancePreference.Value = value);
            CreateAdjuster("PULL STRENGTH", _followStrengthPreference.Value, 0, 1f, 30f, 1f, 30f,
                value => _followStrengthPreference.Value = value);
            CreateAdjuster("MAX PULL SPEED", _maxFollowSpeedPreference.Value, 0, 1f, 30f, 1f, -70f,
                value => _maxFollowSpeedPreference.Value = value);
            CreateAdjuster("THROW SPEED", _throwSpeedPreference.Value, 0, 1f, 30f, 1f, -170f,
                value => _throwSpeedPreference.Value = value);
            CreateAdjuster("GRAB PRECISION", _castRadiusPreference.Value, 2, 0.02f, 0.5f, 0.02f, -270f,
                value => _castRadiusPreference.Value = value);
        }

        /// <summary>
        /// Status tab: a large status text field refreshed by UpdateMenuStatus, a log snapshot
        /// button and a release button.
        /// </summary>
        private void BuildStatusPage()
        {
            CreateMenuText("LIVE DIAGNOSTICS", 0f, 335f, 840f, 54f, 30f, new Color(0.88f, 0.8f, 1f, 1f), true);
            _statusText = CreateMenuText("", 0f, 130f, 880f, 250f, 21f, new Color(0.62f, 0.97f, 1f, 1f), false);
            CreateMenuButton("WRITE STATUS TO LOADER LOG", 0f, -100f, 620f, 70f, ShowStatus);
            CreateMenuButton("RELEASE HELD OBJECT", 0f, -200f, 620f, 70f, ReleaseHeld, new Color(0.4f, 0.26f, 0.12f, 1f));
        }

        /// <summary>
        /// Draws a value label with minus and plus buttons at height y; decimals 1 shows one
        /// decimal, 0 none, any other value two. Each closure captures the value shown at build
        /// time, assigns it minus or plus step clamped to min and max, then saves and rebuilds so
        /// the next click starts from the new value. A trigger threshold of 0.45 with step 0.05
        /// becomes 0.50 after plus; at 0.9 plus stays 0.9.
        /// </summary>
        private void CreateAdjuster(string label,
                                    float current,
                                    int decimals,
                                    float min,
                                    float max,
                                    float step,
                                    float y,
                                    Action<float> assign)
        {
            string format = decimals == 1 ? "0.0" : (decimals == 0 ? "0" : "0.00");
            CreateMenuText($"{label}   {current.ToString(format)}", 0f, y, 500f, 46f, 20f, new Color(0.88f, 0.86f, 1f, 1f), false);
            CreateMenuButton("-", -300f, y, 86f, 54f, () =>
            {
                assign(Mathf.Clamp(current - step, min, max));
                SavePreferences();
                BuildMenuPage();
            }, new Color(0.15f, 0.18f, 0.36f, 1f));
            CreateMenuButton("+", 300f, y, 86f, 54f, () =>
            {
                assign(Mathf.Clamp(current + step, min, max));
                SavePreferences();
                BuildMenuPage();
            }, new Color(0.15f, 0.18f, 0.36f, 1f));
        }

        /// <summary>
        /// Adds a centred button image plus a separate label object at the same position; the label
        /// is not a child of the button. The colour, or the default dark blue, is kept as BaseColor
        /// for hover restore. The button goes into _menuControls for hit testing and _menuVisuals
        /// for cleanup.
        /// </summary>
        private void CreateMenuButton(string label,
                                      float x,
                                      float y,
                                      float width,
                                      float height,
                                      Action action,
                                      Color? color = null)
        {
            GameObject buttonObject = new GameObject("NebulaMenuButton");
            buttonObject.transform.SetParent(_menuObject.transform, false);
            Image image = buttonObject.AddComponent<Image>();
            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, y);
            image.color = color ?? new Color(0.12f, 0.12f, 0.3f, 0.98f);

            TextMeshProUGUI text = CreateMenuText(label, x, y, width - 16f, height - 8f, 19f, Color.white, true);
            MenuControl control = new MenuControl(rect, image, text, action, color ?? new Color(0.12f, 0.12f, 0.3f, 0.98f));
            _menuControls.Add(control);
            _menuVisuals.Add(buttonObject);
        }

        /// <summary>
        /// Creates one centred, word-wrapped text element under the menu root, sized in canvas
        /// units and anchored at the panel centre; it ignores UI raycasts and is recorded for
        /// cleanup. Requires _menuObject to exist.
        /// </summary>
        private TextMeshProUGUI CreateMenuText(string text,
                                               float x,
                                               float y,
                                               float width,
                                               float height,
                                               float fontSize,
                                               Color color,
                                               bool bold)
        {
            GameObject textObject = new GameObject("NebulaMenuText");
            textObject.transform.SetParent(_menuObject.transform, false);
            TextMeshProUGUI tmp = textObject.AddComponent<TextMeshProUGUI>();
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, y);
            tmp.text = text;
            tmp.fontSize = fontSize;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            tmp.enableWordWrapping = true;
            tmp.raycastTarget = false;
            _menuVisuals.Add(textObject);
            return tmp;
        }

        /// <summary>
        /// Casts a ray from the menu-hand pose along its forward axis onto the panel's plane;
        /// without a pose or a hit the cursor is hidden and hover cleared. On a hit the point is
        /// converted to the panel's local space, which is canvas units because of the 0.001 scale,
        /// to place the cursor. The hit is then projected to screen space and tested against button
        /// rects newest first, so a later-created button wins where rects overlap.
        /// </summary>
        private void UpdateMenuPointer()
        {
            if (_menuRect == null || _gameplayCamera == null)
            {
                return;
            }

            if (!TryGetMenuHandPose(out Vector3 pointerPosition, out Quaternion pointerRotation))
            {
                if (_cursorImage != null)
                {
                    _cursorImage.enabled = false;
                }
                SetHoveredControl(null);
                return;
            }

            Ray ray = new Ray(pointerPosition, pointerRotation * Vector3.forward);
            // Plane.Raycast fails when the ray is parallel to the panel or points away from it,
            // which is treated like a lost pose.
            Plane menuPlane = new Plane(_menuObject.transform.forward, _menuObject.transform.position);
            if (!menuPlane.Raycast(ray, out float rayDistance))
            {
                if (_cursorImage != null)
                {
                    _cursorImage.enabled = false;
                }
                SetHoveredControl(null);
                return;
            }

            Vector3 hitPoint = ray.GetPoint(rayDistance);
            Vector3 localPoint = _menuObject.transform.InverseTransformPoint(hitPoint);
            _cursorRect.anchoredPosition = new Vector2(localPoint.x, localPoint.y);
            _cursorImage.enabled = true;

            // A world-space canvas needs the camera for RectangleContainsScreenPoint, so the hit
            // point is projected through the same gameplay camera.
            Vector3 screenPoint = _gameplayCamera.WorldToScreenPoint(hitPoint);
            MenuControl hovered = null;
            for (int i = _menuControls.Count - 1; i >= 0; i--)
            {
                MenuControl control = _menuControls[i];
                if (RectTransformUtility.RectangleContainsScreenPoint(control.Rect, screenPoint, _gameplayCamera))
                {
                    hovered = control;
                    break;
                }
            }

            SetHoveredControl(hovered);
        }

        /// <summary>
        /// Keeps one control highlighted: the previous one gets its BaseColor back before the new
        /// one is tinted, and the early return skips recolouring when the hover has not changed.
        /// </summary>
        private void SetHoveredControl(MenuControl control)
        {
            if (_hoveredControl == control)
            {
                return;
            }

            if (_hoveredControl != null)
            {
                _hoveredControl.Image.color = _hoveredControl.BaseColor;
            }

            _hoveredControl = control;
            if (_hoveredControl != null)
            {
                _hoveredControl.Image.color = new Color(0.2f, 0.48f, 0.62f, 1f);
            }
        }

        /// <summary>
        /// Runs the hovered control's callback; clicking empty panel space does nothing.
        /// </summary>
        private void ActivateHoveredControl()
        {
            if (_hoveredControl == null || _hoveredControl.Action == null)
            {
                return;
            }

            _hoveredControl.Action();
        }

        private void SelectMenuPage(int page)
        {
            _menuPage = page;
            BuildMenuPage();
        }

        /// <summary>
        /// Switches grab hand, clears the cached device so the new hand is looked up, resets edge
        /// state and drops any held body before saving and rebuilding the page.
        /// </summary>
        private void ToggleGrabHand()
        {
            _leftHandPreference.Value = !_leftHandPreference.Value;
            _controllerNode = _leftHandPreference.Value ? XRNode.LeftHand : XRNode.RightHand;
            _controller = default;
            _previousTrigger = false;
            _previousGrip = false;
            ReleaseHeld();
            SavePreferences();
            BuildMenuPage();
        }

        private string MenuButtonName()
        {
            return _menuButtonPreference.Value == 0 ? "PRIMARY" :
                   (_menuButtonPreference.Value == 2 ? "MENU" : "SECONDARY");
        }

        /// <summary>
        /// Refreshes the status text at most every 0.15 seconds and only when the current page has
        /// one. Trigger and grip are read from the grab controller, not the menu controller, so the
        /// panel shows the state used for grabbing.
        /// </summary>
        private void UpdateMenuStatus()
        {
            if (_statusText == null || Time.time < _nextStatusUpdateTime)
            {
                return;
            }

            _nextStatusUpdateTime = Time.time + 0.15f;
            bool hasPose = TryGetHandPose(out _, out _);
            bool trigger = _controller.isValid &&
                           ReadButton(_controller, CommonUsages.trigger,
                                      CommonUsages.triggerButton, _triggerThresholdPreference.Value);
            bool grip = _controller.isValid &&
                        ReadButton(_controller, CommonUsages.grip,
                                   CommonUsages.gripButton, _gripThresholdPreference.Value);

            _statusText.text =
                "POWER: " + (_enabled ? "ONLINE" : "OFFLINE") +
                "\nGRAB HAND: " + (_leftHandPreference.Value ? "LEFT" : "RIGHT") +
                "   TRACKING: " + (_controller.isValid ? "CONNECTED" : "NOT FOUND") +
                "\nHAND POSE: " + (hasPose ? "READY" : "UNAVAILABLE") +
                "   TRIGGER: " + (trigger ? "PRESSED" : "RELEASED") +
                "   GRIP: " + (grip ? "PRESSED" : "RELEASED") +
                "\nHELD OBJECT: " + (_heldBody != null ? _heldBody.name : "none") +
                "\nLAST ACTION: " + _lastAction;
        }

        /// <summary>
        /// Destroys every recorded page object, skipping ones already gone, and clears the lists
        /// and the references into them; the cursor is left to the caller.
        /// </summary>
        private void DestroyMenuVisuals()
        {
            for (int i = 0; i < _menuVisuals.Count; i++)
            {
                if (_menuVisuals[i] != null)
                {
                    UnityEngine.Object.Destroy(_menuVisuals[i]);
                }
            }
            _menuVisuals.Clear();
            _menuControls.Clear();
            _hoveredControl = null;
            _statusText = null;
        }

        private static void SavePreferences()
        {
            MelonPreferences.Save();
        }

        /// <summary>
        /// Called first every frame. Keeps the grab device in line with the hand preference,
        /// reacquires a device only when the cached one is invalid (the menu device also when it
        /// reports no characteristics), and looks the gameplay camera up again. If no camera is
        /// found, _cameraTransform keeps the last one. When the camera changes while the menu is
        /// open, the menu is reparented to it 0.85 units ahead.
        /// </summary>
        private void RefreshController()
        {
            XRNode requiredNode = _leftHandPreference != null && _leftHandPreference.Value
                ? XRNode.LeftHand
                : XRNode.RightHand;

            if (_controllerNode != requiredNode)
            {
                _controllerNode = requiredNode;
                _controller = default;
            }

            if (!_controller.isValid)
            {
                _controller = InputDevices.GetDeviceAtXRNode(_controllerNode);
            }

            // Menu controller can be different from grab hand.
            XRNode menuNode = _menuLeftHandPreference.Value ? XRNode.LeftHand : XRNode.RightHand;
            if (!_menuController.isValid || _menuController.characteristics == InputDeviceCharacteristics.None)
            {
                _menuController = InputDevices.GetDeviceAtXRNode(menuNode);
            }

            _gameplayCamera = FindGameplayCamera();
            if (_gameplayCamera != null)
            {
                _cameraTransform = _gameplayCamera.transform;
                if (_menuObject != null && _menuObject.transform.parent != _cameraTransform)
                {
                    _menuObject.transform.SetParent(_cameraTransform, false);
                    _menuObject.transform.localPosition = new Vector3(0f, 0f, 0.85f);
                    _menuObject.transform.localRotation = Quaternion.identity;
                }
            }
        }

        private bool TryGetHandPose(out Vector3 worldPosition, out Quaternion worldRotation)
        {
            return TryGetDevicePose(_controller, out worldPosition, out worldRotation);
        }

        private bool TryGetMenuHandPose(out Vector3 worldPosition, out Quaternion worldRotation)
        {
            return TryGetDevicePose(_menuController, out worldPosition, out worldRotation);
        }

        /// <summary>
        /// Converts a device pose from XR tracking space into world space, taking the camera as the
        /// headset's world pose. The tracking rotation is the camera rotation with the headset's
        /// tracking rotation removed, and the origin is the point that puts the headset at the
        /// camera position. With identity rotations, headset (0, 1.6, 0) and camera (5, 1.6, 5)
        /// give origin (5, 0, 5), so a controller at (0.2, 1.2, 0.3) maps to (5.2, 1.2, 5.3).
        /// </summary>
        private bool TryGetDevicePose(InputDevice device, out Vector3 worldPosition, out Quaternion worldRotation)
        {
            worldPosition = Vector3.zero;
            worldRotation = Quaternion.identity;

            if (!device.isValid || _cameraTransform == null)
            {
                return false;
            }

            if (!device.TryGetFeatureValue(CommonUsages.devicePosition, out Vector3 controllerLocalPosition))
            {
                return false;
            }

            if (!device.TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion controllerLocalRotation))
            {
                return false;
            }

            // Compose the XR tracking origin with the HMD pose.
            InputDevice head = InputDevices.GetDeviceAtXRNode(XRNode.Head);
            if (!head.isValid ||
                !head.TryGetFeatureValue(CommonUsages.devicePosition, out Vector3 localHeadPosition) ||
                !head.TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion localHeadRotation))
            {
                return false;
            }

            Quaternion trackingRotation = _cameraTransform.rotation * Quaternion.Inverse(localHeadRotation);
            Vector3 trackingOrigin = _cameraTransform.position - trackingRotation * localHeadPosition;
            worldPosition = trackingOrigin + (trackingRotation * controllerLocalPosition);
            worldRotation = trackingRotation * controllerLocalRotation;
            return true;
        }

        /// <summary>
        /// Sphere-casts from the grab controller along its forward axis up to MaxRange, ignoring
        /// trigger colliders, and takes the first hit. Only a non-kinematic Rigidbody is grabbed:
        /// the hit point is stored in its local space, its gravity flag saved and replaced by the
        /// hold setting, and player collisions switched off. A miss or unmovable target only
        /// updates _lastAction and the log.
        /// </summary>
        private void TryGrab()
        {
            if (!TryGetHandPose(out Vector3 rayOrigin, out Quaternion rayRotation))
            {
                MelonLogger.Warning("Could not read the controller and headset tracking poses. Check controller tracking.");
                return;
            }

            Vector3 rayDirection = rayRotation * Vector3.forward;

            if (!Physics.SphereCast(rayOrigin,
                                    _castRadiusPreference.Value,
                                    rayDirection,
                                    out RaycastHit hit,
                                    _maxRangePreference.Value,
                                    Physics.DefaultRaycastLayers,
                                    QueryTriggerInteraction.Ignore))
            {
                _lastAction = "No collider in range";
                MelonLogger.Msg("No object hit.");
                return;
            }

            // hit.rigidbody is the body attached to the hit collider, which may sit on a parent
            // object of that collider.
            Rigidbody body = hit.rigidbody;
            if (body == null || body.isKinematic)
            {
                _lastAction = "Closest target is not movable";
                MelonLogger.Msg("The closest target is not a movable Rigidbody.");
                return;
            }

            _heldBody = body;
            _localGrabPoint = body.transform.InverseTransformPoint(hit.point);
            _originalUseGravity = body.useGravity;
            body.useGravity = _gravityWhileHolding;
            _poseLostSince = -1f;
            IgnorePlayerCollisions(body);
            _lastAction = "Grabbed " + body.name;

            MelonLogger.Msg("Grabbed: " + body.name);
        }

        /// <summary>
        /// Disables collisions between every collider under the grabbed body and every collider
        /// under the player rig. Only pairs not already ignored are changed and recorded, so the
        /// later restore re-enables just those. When the rig is missing or the lookup throws, one
        /// warning is logged per session and the body is held without this. Work grows with object
        /// colliders times player colliders.
        /// </summary>
        private void IgnorePlayerCollisions(Rigidbody body)
        {
            // Prevent held objects from catching the player's body.
            // This is a no-op if BoneLib/rig is not available.
            Component playerRig;
            try
            {
                playerRig = FindPlayerRig();
            }
            catch (Exception ex)
            {
                if (!_loggedCollisionIntegrationWarning)
                {
                    _loggedCollisionIntegrationWarning = true;
                    MelonLogger.Warning($"Could not access BoneLib's player rig; player collision protection is unavailable. {ex.Message}");
                }
                return;
            }

            if (playerRig == null)
            {
                if (!_loggedCollisionIntegrationWarning)
                {
                    _loggedCollisionIntegrationWarning = true;
                    MelonLogger.Warning("BoneLib is not loaded; player collision protection is unavailable.");
                }
                return;
            }

            Collider[] objectColliders = body.GetComponentsInChildren<Collider>();
            Collider[] playerColliders = playerRig.GetComponentsInChildren<Collider>();

            for (int i = 0; i < objectColliders.Length; i++)
            {
                Collider objectCollider = objectColliders[i];
                if (objectCollider == null) continue;

                for (int j = 0; j < playerColliders.Length; j++)
                {
                    Collider playerCollider = playerColliders[j];
                    if (playerCollider == null) continue;

                    if (!Physics.GetIgnoreCollision(objectCollider, playerCollider))
                    {
                        Physics.IgnoreCollision(objectCollider, playerCollider, true);
                        _ignoredPlayerCollisions.Add(new IgnoredCollision(objectCollider, playerCollider));
                    }
                }
            }
        }

        /// <summary>
        /// Scans loaded assemblies for one named BoneLib, then calls its public static
        /// parameterless Player.GetPhysicsRig and returns the result if it is a Component. The
        /// search stops at the first BoneLib assembly, and a missing type or method returns null,
        /// as does having no BoneLib loaded. Exceptions from the reflection call propagate to the
        /// caller.
        /// </summary>
        private static Component FindPlayerRig()
        {
            // Looked up by reflection to avoid a hard assembly reference.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly assembly = assemblies[i];
                if (assembly.GetName().Name != "BoneLib")
                {
                    continue;
                }

                Type playerType = assembly.GetType("BoneLib.Player");
                if (playerType == null)
                {
                    return null;
                }

                MethodInfo method = playerType.GetMethod(
                    "GetPhysicsRig",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);

                if (method == null)
                {
                    return null;
                }

                return method.Invoke(null, null) as Component;
            }

            return null;
        }

        /// <summary>
        /// Velocity-based steering run each physics step. A body that was destroyed or became
        /// kinematic ends the hold. While the pose is missing the body is left to coast, and it is
        /// released once the pose has been missing for 0.5 seconds in a row.
        /// </summary>
        private void UpdateHeldObject()
        {
            if (_heldBody == null || _heldBody.isKinematic)
            {
                RestoreGravityAndClear();
                return;
            }

            if (!TryGetHandPose(out Vector3 rayOrigin, out Quaternion rayRotation))
            {
                // The first missing step only starts the timer; the body keeps its last velocity
                // until the grace period runs out.
                if (_poseLostSince < 0f)
                {
                    _poseLostSince = Time.time;
                }
                else if (Time.time - _poseLostSince >= 0.5f)
                {
                    ReleaseHeld();
                    _lastAction = "Released after controller pose was lost";
                }
                return;
            }

            _poseLostSince = -1f;
            // The hold point lies HoldDistance along the controller's forward ray; the stored grab
            // point is moved back into world space so the gap is measured from where the object
            // was hit.
            Vector3 holdPoint = rayOrigin + (rayRotation * Vector3.forward * _holdDistancePreference.Value);
            Vector3 objectGrabPoint = _heldBody.transform.TransformPoint(_localGrabPoint);
            Vector3 toHold = holdPoint - objectGrabPoint;

            // The target velocity grows with the gap and is capped: with strength 16 and max speed
            // 8, a 0.25 m gap asks for 4 m/s, while a 1 m gap asks for 16 and is cut to 8.
            Vector3 desiredVelocity = Vector3.ClampMagnitude(
                toHold * _followStrengthPreference.Value,
                _maxFollowSpeedPreference.Value);

            // Blending with 1 - exp(-10 dt) keeps the approach rate the same across physics step
            // sizes; at a 0.02 s step about 18 percent of the difference is covered per step.
            _heldBody.velocity = Vector3.Lerp(
                _heldBody.velocity,
                desiredVelocity,
                1f - Mathf.Exp(-10f * Time.fixedDeltaTime));

            // Spin is damped toward zero more gently with 1 - exp(-4 dt), about 7.7 percent per
            // 0.02 s step.
            _heldBody.angularVelocity = Vector3.Lerp(
                _heldBody.angularVelocity,
                Vector3.zero,
                1f - Mathf.Exp(-4f * Time.fixedDeltaTime));
        }

        /// <summary>
        /// Sets the body's velocity to ThrowSpeed along the controller's forward axis, replacing
        /// the steering velocity, then ends the hold. Without a pose the body is dropped with its
        /// current velocity.
        /// </summary>
        private void ThrowHeld()
        {
            if (_heldBody == null)
            {
                return;
            }

            if (TryGetHandPose(out _, out Quaternion rayRotation))
            {
                _heldBody.velocity = rayRotation * Vector3.forward * _throwSpeedPreference.Value;
                _lastAction = "Thrown " + _heldBody.name;
            }
            else
            {
                _lastAction = "Dropped; controller pose unavailable for throw";
                MelonLogger.Warning("Controller pose unavailable; dropping the held object without a throw.");
            }

            RestoreGravityAndClear();
            MelonLogger.Msg(_lastAction + ".");
        }

        /// <summary>
        /// Drops the body with its current velocity; does nothing when nothing is held, so menu
        /// buttons and mode changes can call it at any time.
        /// </summary>
        private void ReleaseHeld()
        {
            if (_heldBody == null)
            {
                return;
            }

            RestoreGravityAndClear();
            _lastAction = "Released";
            MelonLogger.Msg("Released.");
        }

        /// <summary>
        /// Ends a hold: restores the saved gravity flag, re-enables each recorded collider pair,
        /// and resets the hold state. Also works with nothing held, as in OnDeinitializeMelon.
        /// </summary>
        private void RestoreGravityAndClear()
        {
            if (_heldBody != null)
            {
                _heldBody.useGravity = _originalUseGravity;
            }

            for (int i = 0; i < _ignoredPlayerCollisions.Count; i++)
            {
                IgnoredCollision pair = _ignoredPlayerCollisions[i];
                // A collider destroyed during the hold is skipped rather than passed to
                // IgnoreCollision.
                if (pair.ObjectCollider != null && pair.PlayerCollider != null)
                {
                    Physics.IgnoreCollision(pair.ObjectCollider, pair.PlayerCollider, false);
                }
            }

            _ignoredPlayerCollisions.Clear();
            _heldBody = null;
            _localGrabPoint = Vector3.zero;
            _poseLostSince = -1f;
        }

        /// <summary>
        /// Keeps the preference and runtime flag in step, clears edge state so a button already
        /// down is not read as a fresh press, and drops any held body when disabling, before
        /// saving.
        /// </summary>
        private void SetTelekinesisEnabled(bool enabled)
        {
            _enabledPreference.Value = enabled;
            _enabled = enabled;

            _previousTrigger = false;
            _previousGrip = false;

            if (!enabled)
            {
                ReleaseHeld();
            }

            MelonPreferences.Save();
        }

        /// <summary>
        /// Writes a one-line snapshot of the grab controller and hold state to the MelonLoader log,
        /// reading inputs at the moment the button is clicked.
        /// </summary>
        private void ShowStatus()
        {
            string held = _heldBody != null ? _heldBody.name : "none";
            bool hasPose = TryGetHandPose(out _, out _);

            bool trigger = ReadButton(
                CommonUsages.trigger,
                CommonUsages.triggerButton,
                _triggerThresholdPreference.Value);

            bool grip = ReadButton(
                CommonUsages.grip,
                CommonUsages.gripButton,
                _gripThresholdPreference.Value);

            MelonLogger.Msg(
                "Telekinesis " + (_enabled ? "enabled" : "disabled") +
                "; hand " + _controllerNode +
                "; controller " + (_controller.isValid ? "connected" : "not detected") +
                "; hand pose " + (hasPose ? "available" : "unavailable") +
                "; trigger " + (trigger ? "pressed" : "released") +
                "; grip " + (grip ? "pressed" : "released") +
                "; held object " + held +
                "; last action: " + _lastAction + ".");
        }

        /// <summary>
        /// Prefers Camera.main when it is enabled and active. Otherwise scans loaded cameras,
        /// skipping disabled or inactive ones, and returns the first tagged MainCamera or else the
        /// highest depth, the earliest found winning ties. Returns null when none qualifies. Runs
        /// every frame through RefreshController.
        /// </summary>
        private static Camera FindGameplayCamera()
        {
            Camera taggedMain = Camera.main;
            if (taggedMain != null && taggedMain.enabled && taggedMain.gameObject.activeInHierarchy)
            {
                return taggedMain;
            }

            Camera[] cameras = UnityEngine.Object.FindObjectsOfType<Camera>();
            Camera best = null;
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera candidate = cameras[i];
                if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (candidate.CompareTag("MainCamera"))
                {
                    return candidate;
                }

                if (best == null || candidate.depth > best.depth)
                {
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Tears down the menu and ends any hold, so the grabbed body's gravity flag and player
        /// collisions are back to how they were when the mod unloads.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            CloseMenu();
            RestoreGravityAndClear();
        }
    }
}
