/*
 * Tracks gamepad button state decoded from raw byte reports. A subclass implements SetKeyStatus to
 * set each key's Pressed flag from a report. UpdateKeyStatus then runs the long-press check on the
 * keys now held and raises OnKeyMapUpdated. Each GamePadKey raises its own press and release
 * events, which the map forwards as OnPadKeyPress and OnPadKeyRelease. Keys must be registered
 * with unique byte ids through AddKey before reports arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ble.Devices.Services {
    public abstract class GamePadKeyMap {
        public delegate void KeyMapUpdated(byte[] rawKeyMap);
        public event KeyMapUpdated OnKeyMapUpdated;

        public event GamePadKey.KeyPressDelegate OnPadKeyPress;
        public event GamePadKey.KeyReleaseDelegate OnPadKeyRelease;

        protected Dictionary<byte, GamePadKey> PadKeys;

        public GamePadKeyMap() {
            PadKeys = new Dictionary<byte, GamePadKey>();
        }

        /// <summary>
        /// Rejects a duplicate id by throwing. It subscribes the map's handlers to the new key so
        /// that the key's press and release events come out as the map's own events.
        /// </summary>
        public void AddKey(byte id, string name, bool analog = false) {
            if (PadKeys.ContainsKey(id)) {
                throw new Exception("The Key id added to the GamePadKeyMap already exists");
            }

            var newKey = new GamePadKey(id, name, analog);
            newKey.OnKeyPress += KeyPressedHandle;
            newKey.OnKeyRelease += KeyReleasedHandle;
            PadKeys.Add(id, newKey);
        }

        public GamePadKey GetKeyByName(string name) {
            // Linear scan that returns the first key with an equal name, or null if none matches;
            // names are not checked for uniqueness.
            return PadKeys.Where(item => item.Value.Name == name).Select(x => x.Value).FirstOrDefault();
        }

        public List<GamePadKey> KeysPressed {
            get {
                // Builds a new list on each access, so callers may iterate it while key states
                // change.
                return PadKeys.Where(item => item.Value.Pressed == true).Select(x => x.Value).ToList();
            }
        }

        public void CheckLongPress() {
            KeysPressed.ForEach((key) => { key.CheckLongPress(); });
        }

        /// <summary>
        /// SetKeyStatus runs first, so keys pressed in this report get timestamps before the
        /// long-press check. Listeners on OnKeyMapUpdated are called after all per-key events for
        /// the report.
        /// </summary>
        public void UpdateKeyStatus(byte[] rawKeyMap) {
            SetKeyStatus(rawKeyMap);
            CheckLongPress();
            OnKeyMapUpdated?.Invoke(rawKeyMap);
        }

        private void KeyReleasedHandle(GamePadKey key, long duration) {
            OnPadKeyRelease?.Invoke(key, duration);
        }

        private void KeyPressedHandle(GamePadKey key, bool longPress) {
            OnPadKeyPress?.Invoke(key, longPress);
        }

        protected abstract void SetKeyStatus(byte[] rawKeyMap);

        /// <summary>
        /// Each key that is currently down goes through the Pressed setter, so it raises a release
        /// event unless its long press has already fired.
        /// </summary>
        protected void ClearAllButtons() {
            foreach (var key in PadKeys.Values) {
                key.Pressed = false;
            }
        }

        public class GamePadKey {
            public delegate void KeyPressDelegate(GamePadKey key, bool longPress);
            public delegate void KeyReleaseDelegate(GamePadKey key, long duration);

            /// <summary>
            /// Timestamps are milliseconds from DateTime.UtcNow ticks; TimeStampPressed is 0 while
            /// the key is up.
            /// </summary>
            private bool _Pressed = false;

            private long TimeStampPressed = 0;
            private const long LONG_PRESS_TIME_MS = 2000;
            private bool LongPressEventFired = false;

            public byte Id { get; private set; }
            public string Name { get; private set; }
            public bool Analog { get; private set; }
            public int AnalogValue = 0;
            public bool DisabledAsButton = false;

            public event KeyPressDelegate OnKeyPress;
            public event KeyReleaseDelegate OnKeyRelease;

            public GamePadKey(byte id, string name, bool analog) {
                this.Id = id;
                this.Name = name;
                this.Analog = analog;
            }

            public bool Pressed {
                get {
                    return _Pressed;
                }
                set {
                    // Check for state change and call the event
                    if (value == true && (_Pressed == false || Analog == true)) {
                        TimeStampPressed = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                        _Pressed = true;
                        OnKeyPress?.Invoke(this, false);
                        LongPressEventFired = false;
                    } else if (value == false && _Pressed == true) {
                        // A hold that already reported a long press produces no release event.
                        if (_Pressed == true && LongPressEventFired == false) {// Only send the key used event if the long press event was not yet fired
                            OnKeyRelease?.Invoke(this, DurationPressed);
                        }

                        _Pressed = false;
                        TimeStampPressed = 0;
                        LongPressEventFired = false;
                    }
                }
            }

            public long DurationPressed {
                get {
                    // Only meaningful while pressed. When the key is up the timestamp is 0, so
                    // this returns the current time in milliseconds.
                    return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond - TimeStampPressed;
                }
            }

            public void CheckLongPress() {
                // Example: pressed at 1000 ms and checked at 3000 ms gives 2000 ≥ 2000, so a press
                // event with longPress true fires once. The flag blocks repeats until the next
                // press.
                if (Pressed == true && DurationPressed >= LONG_PRESS_TIME_MS && LongPressEventFired == false) {
                    OnKeyPress?.Invoke(this, true);
                    LongPressEventFired = true;
                }
            }

            /// <summary>
            /// Unlike setting Pressed to false, this clears state without raising any event and
            /// also re-enables the key as a button.
            /// </summary>
            public void Reset() {
                _Pressed = false;
                DisabledAsButton = false;
                TimeStampPressed = 0;
                LongPressEventFired = false;
            }
        }
    }
}
