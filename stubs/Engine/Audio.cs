/*
 * Stand-in game engine: sounds, GUI and hotkeys of the client. A sound loads when its .ogg asset
 * exists (else null, logged as the game does) and records starts, stops, moves and volumes for
 * `.sounds`; the GUI keeps the dialogs and their composers; hotkeys are kept by code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace StandIn
{
    public partial class Sound : ILoadedSound
    {
        readonly Sounds owner;
        public readonly SoundParams Params;
        public readonly string Name;
        public int Starts, Stops, Moves;
        public float Volume;
        public Vec3f Position;

        public Sound(Sounds owner, SoundParams p, string name)
        {
            this.owner = owner;
            Params = p;
            Name = name;
            Volume = p.Volume;
            Position = p.Position?.Clone();
        }

        public bool IsDisposed { get; private set; }
        public bool IsPlaying { get; private set; }
        public float PlaybackPosition { get; set; }

        public void SetPosition(Vec3f position) { Position = position?.Clone(); Moves++; }
        public void SetVolume(float val) => Volume = val;

        public void Start()
        {
            IsPlaying = true;
            Starts++;
            owner.Touched(this);
        }

        public void Stop()
        {
            if (IsPlaying) Stops++;
            IsPlaying = false;
            owner.Touched(this);
        }

        /// <summary>A one-shot sound ends after its (assumed) two seconds; a loop plays until stopped.</summary>
        public void Tick()
        {
            if (!IsPlaying || Params.ShouldLoop) return;
            // Playback moves a fixed 0.05 s per call, whatever Game.Dt is, so a one-shot ends
            // after forty Sounds.Tick calls; in the game, sound plays on in real time whether or
            // not anything is called.
            PlaybackPosition += 0.05f;
            if (PlaybackPosition >= 2f) { IsPlaying = false; if (Params.DisposeOnFinish) Dispose(); }
        }

        public void Dispose() { IsDisposed = true; IsPlaying = false; }

        public override string ToString()
        {
            string pos = Position == null ? "at the ear" : $"at {Position.X.ToString("0.#", CultureInfo.InvariantCulture)}, {Position.Y.ToString("0.#", CultureInfo.InvariantCulture)}, {Position.Z.ToString("0.#", CultureInfo.InvariantCulture)}";
            return $"{Name} {(IsPlaying ? "playing" : "stopped")}{(Params.ShouldLoop ? " loop" : "")} vol {Volume.ToString("0.###", CultureInfo.InvariantCulture)} pitch {Params.Pitch.ToString("0.##", CultureInfo.InvariantCulture)} {pos} ({Params.SoundType})";
        }
    }

    public partial class Sounds
    {
        readonly Game game;
        public readonly List<Sound> All = new();
        /// <summary>Sounds started or still playing since the last report.</summary>
        readonly List<Sound> touched = new();
        public Sounds(Game game) { this.game = game; }

        public ILoadedSound Load(SoundParams p)
        {
            if (p?.Location == null) return null;
            string path = p.Location.Path;
            if (!path.StartsWith("sounds/")) path = "sounds/" + path;
            if (!path.EndsWith(".ogg")) path += ".ogg";
            if (game.Assets.Find(p.Location.Domain, path) == null)
            {
                game.Client.Logger.Warning("Audio file not found: {0}:{1}", p.Location.Domain, path);
                return null;
            }
            var s = new Sound(this, p, p.Location.Domain + ":" + path);
            All.Add(s);
            return s;
        }

        public void Touched(Sound s) { if (!touched.Contains(s)) touched.Add(s); }

        public void Tick()
        {
            foreach (var s in All) s.Tick();
            All.RemoveAll(s => s.IsDisposed && !touched.Contains(s));
        }

        /// <summary>What played since the last call, and what is still playing.</summary>
        public List<Sound> Report()
        {
            var r = new List<Sound>(touched);
            foreach (var s in All) if (s.IsPlaying && !r.Contains(s)) r.Add(s);
            touched.Clear();
            return r;
        }
    }

    public partial class GuiApi : IGuiAPI
    {
        public List<GuiDialog> LoadedGuis { get; } = new();
        /// <summary>
        /// The bounds argument is ignored and the composer gets only the dialog name, unlike the
        /// game, whose composer is created with those bounds.
        /// </summary>
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(dialogName);
        public GuiDialog Opened => LoadedGuis.Find(d => d.IsOpened());
    }

    public partial class InputApi : IInputAPI
    {
        public class HotKey { public string Code, Name; public GlKeys Key; public bool Alt, Ctrl, Shift; public ActionConsumable<KeyCombination> Handler; }
        public readonly Dictionary<string, HotKey> HotKeys = new();

        /// <summary>
        /// The hotkey type argument is dropped in this stub, while the game keeps it with the
        /// registered hotkey.
        /// </summary>
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false) =>
            HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, Key = key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed };

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        {
            if (HotKeys.TryGetValue(hotkeyCode, out var h)) h.Handler = handler;
        }

        /// <summary>Presses a hotkey by code; null when there is no such hotkey, else whether it was handled.</summary>
        public bool? Press(string code)
        {
            if (!HotKeys.TryGetValue(code, out var h)) return null;
            return h.Handler?.Invoke(new KeyCombination { KeyCode = (int)h.Key, Ctrl = h.Ctrl, Alt = h.Alt, Shift = h.Shift }) ?? false;
        }
    }
}
