// Stand-in for Unity's XR input (UnityEngine.XRModule): devices at nodes and their feature values,
// which the host connects, sets and disconnects as the headset and controllers would.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    /// <summary>
    /// The members' numbers differ from Unity's XRNode, where the eye nodes come first, so Head is
    /// 3, LeftHand 4 and RightHand 5.
    /// </summary>
    public enum XRNode
    {
        Head,
        LeftHand,
        RightHand
    }

    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0,
        HeadMounted = 1,
        HeldInHand = 4,
        TrackedDevice = 32,
        Controller = 64,
        Left = 256,
        Right = 512
    }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static readonly InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
        public static readonly InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static readonly InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static readonly InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static readonly InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static readonly InputFeatureUsage<Vector3> devicePosition = new InputFeatureUsage<Vector3>("DevicePosition");
        public static readonly InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
    }

    public struct InputDevice
    {
        private sealed class State
        {
            public InputDeviceCharacteristics Characteristics;
            public bool Connected = true;
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        }

        private readonly State _state;

        internal InputDevice(InputDeviceCharacteristics characteristics)
        {
            _state = new State { Characteristics = characteristics };
        }

        public bool isValid => _state != null && _state.Connected;
        public InputDeviceCharacteristics characteristics => isValid ? _state.Characteristics : InputDeviceCharacteristics.None;

        // False while the device is gone or has no value for the usage.
        public bool TryGetFeatureValue<T>(InputFeatureUsage<T> usage, out T value)
        {
            // Generic over any T here; Unity's InputDevice offers TryGetFeatureValue only as
            // overloads for set usage types such as bool, float, Vector3 and Quaternion.
            object stored = null;
            bool found = isValid && _state.Values.TryGetValue(usage.name, out stored);
            value = found ? (T)stored : default;
            return found;
        }

        // The host's side: what the device reports from now on.
        public void SetFeatureValue<T>(InputFeatureUsage<T> usage, T value) => _state.Values[usage.name] = value;

        internal void Disconnect() => _state.Connected = false;
    }

    public static class InputDevices
    {
        private static readonly Dictionary<XRNode, InputDevice> _devices = new Dictionary<XRNode, InputDevice>();

        public static InputDevice GetDeviceAtXRNode(XRNode node) => _devices.TryGetValue(node, out InputDevice device) ? device : default;

        // The host's side: a device appears at the node, replacing any there.
        public static InputDevice Connect(XRNode node, InputDeviceCharacteristics characteristics)
        {
            Disconnect(node);
            return _devices[node] = new InputDevice(characteristics);
        }

        public static void Disconnect(XRNode node)
        {
            if (_devices.Remove(node, out InputDevice device))
            {
                device.Disconnect();
            }
        }
    }
}
