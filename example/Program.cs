// Plays the host of Ultimate Telekinesis: MelonLoader loads BoneLib and the mod, the game drives it
// frame by frame, and a player grabs a crate, throws it and writes the status from the Nebula menu.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;

// As MelonLoader: BoneLib, then the mod that the assembly's MelonInfo names, with UserData/'s preferences.
Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BoneLib.dll"));
Assembly modAssembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "UltimateTelekinesis.dll"));
MelonInfoAttribute info = modAssembly.GetCustomAttribute<MelonInfoAttribute>();
MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
Console.WriteLine($"Loaded {info.Name} {info.Version}");
MelonPreferences.Load(Path.Combine("UserData", "MelonPreferences.cfg"));
mod.OnInitializeMelon();

// As the game: the camera at head height, the player's physics rig, a crate four metres ahead; head and right hand.
GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
cameraObject.AddComponent<Camera>();
cameraObject.transform.localPosition = new Vector3(0f, 1.6f, 0f);
GameObject rig = new GameObject("PhysicsRig");
rig.transform.localPosition = new Vector3(0f, 0.9f, 0f);
rig.AddComponent<SphereCollider>().radius = 0.4f;
GameObject crate = new GameObject("Crate");
crate.transform.localPosition = new Vector3(0.2f, 1.4f, 4f);
crate.AddComponent<SphereCollider>().radius = 0.3f;
Rigidbody body = crate.AddComponent<Rigidbody>();

Vector3 handPosition = new Vector3(0.2f, 1.4f, 0.2f);
InputDevice head = InputDevices.Connect(XRNode.Head, InputDeviceCharacteristics.HeadMounted);
head.SetFeatureValue(CommonUsages.devicePosition, new Vector3(0f, 1.6f, 0f));
head.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.identity);
InputDevice hand = InputDevices.Connect(XRNode.RightHand, InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.Right);
hand.SetFeatureValue(CommonUsages.devicePosition, handPosition);
hand.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.identity);

void Frames(int count)
{
    for (int i = 0; i < count; i++)
    {
        Time.time += Time.fixedDeltaTime;
        mod.OnFixedUpdate();
        mod.OnUpdate();
    }
}

void Press(InputFeatureUsage<bool> button)
{
    hand.SetFeatureValue(button, true);
    Frames(1);
    hand.SetFeatureValue(button, false);
    Frames(1);
}

void Select(string label)
{
    Vector3 target = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().First(t => t.text == label).transform.position;
    hand.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.LookRotation(target - handPosition));
    Frames(1);
    Press(CommonUsages.triggerButton);
}

// As the player.
Press(CommonUsages.triggerButton);
Frames(50);
Console.WriteLine($"Crate velocity while held: {body.velocity}");
Press(CommonUsages.gripButton);
Console.WriteLine($"Crate velocity after the throw: {body.velocity}");
Press(CommonUsages.secondaryButton);
Select("STATUS");
Select("WRITE STATUS TO LOADER LOG");
Frames(20);
Press(CommonUsages.secondaryButton);
mod.OnDeinitializeMelon();
