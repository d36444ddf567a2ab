/*
 * Stand-in for the game's GUI API (Vintagestory.API.Client): dialogs, bounds, fonts and a composer
 * that draws nothing but records its elements by key (switches, sliders, buttons, texts), so the
 * stand-in game can read and use them as a player would click.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum ElementSizing { Fixed = 0, Percentual = 1, FitToChildren = 2 }
    public enum EnumButtonStyle { None = 0, MainMenu = 1, Normal = 2, Small = 3 }
    public enum EnumDialogArea { None = 0, CenterMiddle = 6 }

    public class CairoFont
    {
        public double Size;
        public static CairoFont WhiteDetailText() => new CairoFont { Size = 14 };
        public static CairoFont WhiteSmallishText() => new CairoFont { Size = 18 };
        public static CairoFont WhiteSmallText() => new CairoFont { Size = 16 };
    }

    public class ElementBounds
    {
        public double X, Y, Width, Height, Padding;
        public EnumDialogArea Alignment;
        public ElementSizing BothSizing { set; get; }
        /// <summary>
        /// In this stub Fill is an empty bounds with fixed sizing and zero size, whereas the game's
        /// Fill sizes by percent to fill its parent.
        /// </summary>
        public static ElementBounds Fill => new ElementBounds();
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight) =>
            new ElementBounds { X = fixedX, Y = fixedY, Width = fixedWidth, Height = fixedHeight };
        public ElementBounds FlatCopy() => (ElementBounds)MemberwiseClone();
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        public ElementBounds WithFixedPadding(double pad) { Padding = pad; return this; }
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds { BothSizing = ElementSizing.FitToChildren };
    }

    public static class GuiStyle
    {
        public static double ElementToDialogPadding = 20;
    }

    /// <summary>One recorded element: what it is, its text or value, and how a click reaches the mod.</summary>
    public abstract class GuiElement
    {
        public string Key;
        public ElementBounds Bounds;
        public abstract string Kind { get; }
        public abstract string Describe();
    }

    public class GuiElementSwitch : GuiElement
    {
        readonly Action<bool> onToggle;
        public bool On;
        public GuiElementSwitch(Action<bool> onToggle) { this.onToggle = onToggle; }
        public override string Kind => "switch";
        public void SetValue(bool on) => On = on;
        /// <summary>What a click does: flips the switch and tells the owner.</summary>
        public void Toggle(bool on) { On = on; onToggle?.Invoke(on); }
        public override string Describe() => On ? "on" : "off";
    }

    public class GuiElementSlider : GuiElement
    {
        readonly ActionConsumable<int> onNewValue;
        public int Value, Min, Max = 100, Step = 1;
        public string Unit = "";
        public GuiElementSlider(ActionConsumable<int> onNewValue) { this.onNewValue = onNewValue; }
        public override string Kind => "slider";

        public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit = "")
        {
            Value = currentValue; Min = minValue; Max = maxValue; Step = step; Unit = unit;
        }

        /// <summary>What dragging does: the value snaps to the range and its steps, then the owner hears it.</summary>
        public void Slide(int value)
        {
            int v = Math.Clamp(value, Min, Max);
            if (Step > 1) v = Min + (v - Min) / Step * Step;
            Value = v;
            onNewValue?.Invoke(v);
        }

        public override string Describe() => Value + Unit + " (" + Min + ".." + Max + ")";
    }

    public class GuiElementButton : GuiElement
    {
        readonly ActionConsumable onClick;
        public string Text;
        public GuiElementButton(string text, ActionConsumable onClick) { Text = text; this.onClick = onClick; }
        public override string Kind => "button";
        public bool Click() => onClick?.Invoke() ?? false;
        public override string Describe() => Text;
    }

    public class GuiElementText : GuiElement
    {
        public string Text;
        public bool Hover;
        public override string Kind => Hover ? "hover" : "text";
        public override string Describe() => Text;
    }

    public class GuiComposer
    {
        public readonly string DialogName;
        public readonly List<GuiElement> Elements = new();
        public Action OnClose;
        public string Title;
        public bool Composed;
        int depth;

        public GuiComposer(string dialogName) { DialogName = dialogName; }

        internal GuiComposer Add(GuiElement e)
        {
            Elements.Add(e);
            return this;
        }

        public GuiElement Get(string key) => key == null ? null : Elements.Find(e => e.Key == key);
        /// <summary>
        /// The bounds argument is ignored here, and only a nesting depth is counted, whereas the
        /// game places the following elements inside those bounds.
        /// </summary>
        public GuiComposer BeginChildElements(ElementBounds bounds) { depth++; return this; }
        public GuiComposer EndChildElements() { depth--; return this; }
        /// <summary>
        /// Compose only sets Composed here, with no layout or drawing, so each element keeps the
        /// bounds it was given.
        /// </summary>
        public GuiComposer Compose(bool focusFirstElement = true) { Composed = true; return this; }
    }

    public static class GuiComposerHelpers
    {
        public static GuiComposer AddDialogTitleBar(this GuiComposer composer, string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null, string key = null)
        {
            composer.Title = text;
            composer.OnClose = onClose;
            return composer;
        }

        public static GuiComposer AddHoverText(this GuiComposer composer, string text, CairoFont font, int width, ElementBounds bounds, string key = null) =>
            composer.Add(new GuiElementText { Key = key, Text = text, Bounds = bounds, Hover = true });

        /// <summary>
        /// In this stub the background adds no element and ignores every argument, whereas the game
        /// adds a drawn background element.
        /// </summary>
        public static GuiComposer AddShadedDialogBG(this GuiComposer composer, ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) => composer;

        public static GuiComposer AddSlider(this GuiComposer composer, ActionConsumable<int> onNewSliderValue, ElementBounds bounds, string key = null) =>
            composer.Add(new GuiElementSlider(onNewSliderValue) { Key = key, Bounds = bounds });

        public static GuiComposer AddSmallButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) =>
            composer.Add(new GuiElementButton(text, onClick) { Key = key, Bounds = bounds });

        public static GuiComposer AddStaticText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null) =>
            composer.Add(new GuiElementText { Key = key, Text = text, Bounds = bounds });

        public static GuiComposer AddSwitch(this GuiComposer composer, Action<bool> onToggle, ElementBounds bounds, string key = null, double size = 30, double padding = 4) =>
            composer.Add(new GuiElementSwitch(onToggle) { Key = key, Bounds = bounds });

        public static GuiElementSlider GetSlider(this GuiComposer composer, string key) => composer.Get(key) as GuiElementSlider;
        public static GuiElementSwitch GetSwitch(this GuiComposer composer, string key) => composer.Get(key) as GuiElementSwitch;
    }

    public interface IGuiAPI
    {
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        /// <summary>The dialogs the game knows of; a dialog adds itself when created.</summary>
        List<GuiDialog> LoadedGuis { get; }
    }

    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        bool opened;

        protected GuiDialog(ICoreClientAPI capi)
        {
            this.capi = capi;
            capi.Gui.LoadedGuis.Add(this);
        }

        public GuiComposer SingleComposer { get; set; }
        public abstract string ToggleKeyCombinationCode { get; }
        public virtual bool IsOpened() => opened;

        public virtual bool TryOpen()
        {
            if (opened) return false;
            opened = true;
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            OnGuiClosed();
            return true;
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void Dispose() { capi.Gui.LoadedGuis.Remove(this); }
    }
}
