// The host's part for the tests: MelonLoader (loads BoneLib, starts the mod named by MelonInfo),
// the game (a camera, head and hand devices, frames) and the player (buttons, aiming at menu controls).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltimateTelekinesis.Tests
{
    /// <summary>
    /// Each test creates one Host in a using block. The constructor clears the scene and restarts
    /// time, then writes the preferences and connects the head and hand. It captures console output
    /// and starts the mod. Dispose undoes the console capture and the temporary files. The host
    /// resets shared statics (the scene, Time.time, Console.Out), so test parallelization is
    /// disabled for the assembly.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public static readonly Vector3 HandPosition = new Vector3(0.2f, 1.4f, 0.2f);
        /// <summary>
        /// Each Host gets its own random directory under the temp path, so the preference files of
        /// separate tests never mix. The directory is created here only when preferences text is
        /// given.
        /// </summary>
        public readonly string PreferencesFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "MelonPreferences.cfg");
        public InputDevice Hand;
        public MelonMod Mod;
        /// <summary>
        /// Collects everything written to the console while this host lives; _console keeps the
        /// previous writer so Dispose can restore it.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        /// <summary>
        /// Runs once per process, before the first Host, so BoneLib is loaded before any mod
        /// instance starts.
        /// </summary>
        static Host()
        {
            Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BoneLib.dll"));
        }

        public Host(string preferences = null, bool camera = true)
        {
            // Only root objects are destroyed; their children go with them, so nothing from an
            // earlier test stays in the scene.
            foreach (Transform transform in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null))
            {
                UnityEngine.Object.Destroy(transform.gameObject);
            }
            // Restarting the clock at zero gives every test the same timing, for example the frame
            // counts the menu tests wait between presses.
            Time.time = 0f;
            if (preferences != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PreferencesFile));
                // The section header comes first so that the given lines, such as "MaxRange =
                // 18\n", fall under the mod's UltimateTelekinesis category.
                File.WriteAllText(PreferencesFile, "[UltimateTelekinesis]\n" + preferences);
            }
            if (camera)
            {
                GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
                cameraObject.AddComponent<Camera>();
                cameraObject.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            }
            // The head sits at the same 1.6 m height as the camera; the hand starts at
            // HandPosition with identity rotation, aiming along +z.
            Connect(XRNode.Head, new Vector3(0f, 1.6f, 0f));
            Hand = Connect(XRNode.RightHand, HandPosition);
            // Output is redirected before Restart so that messages from OnInitializeMelon, such as
            // "Initialized.", reach Log.
            Console.SetOut(_log);
            Restart();
        }

        public string Log => _log.ToString();
        public string Preferences => File.ReadAllText(PreferencesFile);

        // As the game starts again: preferences from the file, the mod type that MelonInfo names.
        public void Restart()
        {
            // Loads the preferences file, which may not exist, then replaces Mod with a fresh
            // instance. Frames drives only Mod, so the previous instance gets no further calls.
            MelonPreferences.Load(PreferencesFile);
            MelonInfoAttribute info = typeof(UltimateTelekinesisMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.OnInitializeMelon();
        }

        public static InputDevice Connect(XRNode node, Vector3 position)
        {
            InputDevice device = InputDevices.Connect(node, InputDeviceCharacteristics.TrackedDevice);
            device.SetFeatureValue(CommonUsages.devicePosition, position);
            device.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.identity);
            return device;
        }

        // A movable crate with a 0.3 m sphere collider; ahead of the hand by default.
        public static Rigidbody Body(float z = 4f)
        {
            GameObject crate = new GameObject("Crate");
            // The crate shares the hand's x and y, so the hand's default +z aim meets it; at the
            // default z of 4 it is 3.8 m ahead.
            crate.transform.localPosition = new Vector3(HandPosition.x, HandPosition.y, z);
            crate.AddComponent<SphereCollider>().radius = 0.3f;
            return crate.AddComponent<Rigidbody>();
        }

        /// <summary>
        /// Splitting yields one piece more than there are non-overlapping occurrences: for example,
        /// "X a X" split by "X" gives 3 pieces, so the count is 2.
        /// </summary>
        public int Count(string text) => Log.Split(text).Length - 1;

        // A frame: a physics step, then the frame update, as Unity orders them.
        public void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                // Each frame first advances the clock by one fixed step, so time-based checks in
                // the mod see 1/fixedDeltaTime frames per second.
                Time.time += Time.fixedDeltaTime;
                Mod.OnFixedUpdate();
                Mod.OnUpdate();
            }
        }

        public void Press(InputFeatureUsage<bool> button)
        {
            // Two frames, one held and one released, give the mod exactly one rising edge and
            // leave the button up for the next call.
            Hand.SetFeatureValue(button, true);
            Frames();
            Hand.SetFeatureValue(button, false);
            Frames();
        }

        public static TextMeshProUGUI Label(string text) =>
            UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.text == text);

        // Points the hand at the control labelled text (in the row of rowLabel, if given) and pulls the trigger.
        public void Click(string text, string rowLabel = null)
        {
            // When rowLabel is given but not found, row stays null and the row filter is dropped,
            // so any control with the text can match.
            TextMeshProUGUI row = rowLabel == null ? null : Label(rowLabel);
            // Rows are matched by exact equality of local y, which picks for example the "+"
            // beside "GRAB RANGE (M)   20.0". First throws if no label matches.
            TextMeshProUGUI label = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().First(t =>
                t.text == text && (row == null || t.transform.localPosition.y == row.transform.localPosition.y));
            AimAt(label.transform.position);
            Press(CommonUsages.triggerButton);
        }

        public void AimAt(Vector3 target)
        {
            // The rotation is computed from HandPosition, not from the device's current position,
            // so a moved hand would aim wrongly. The extra frame lets the mod see the new aim
            // before any press.
            Hand.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.LookRotation(target - HandPosition));
            Frames();
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            if (File.Exists(PreferencesFile))
            {
                // The whole random directory is deleted, but only if the mod or the constructor
                // left a file in it.
                Directory.Delete(Path.GetDirectoryName(PreferencesFile), true);
            }
        }
    }
}
