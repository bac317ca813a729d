// Stand-in for RimWorld's windows: the window base, the window stack and the mod settings dialog.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Imitates RimWorld's window classes. WindowStack.Add first closes any open window of the same
    /// type when onlyOneOfTypeAllowed is set, then runs PreOpen (which centres the window), adds it
    /// and runs PostOpen. DrawWindow runs one recorded GUI pass and stores its rows on the window.
    /// Closing goes through TryRemove's PreClose, removal and PostClose, and for the mod settings
    /// dialog PreClose writes the mod's settings.
    /// </summary>
    public enum WindowLayer
    {
        GameUI,
        Dialog,
        Super
    }

    /// <summary>
    /// A window placed centred on the screen at its initial size; each draw opens a group at the
    /// window and another inside its margin, then calls DoWindowContents.
    /// </summary>
    public abstract partial class Window
    {
        private static int nextId;

        public int ID = ++nextId;
        public Rect windowRect;
        public WindowLayer layer = WindowLayer.Dialog;
        public string optionalTitle;
        public bool doCloseX;
        public bool doCloseButton;
        public bool closeOnAccept = true;
        public bool closeOnCancel = true;
        public bool closeOnClickedOutside;
        public bool forcePause;
        public bool preventCameraMotion = true;
        public bool onlyOneOfTypeAllowed = true;
        public bool absorbInputAroundWindow;
        public bool resizeable;
        public bool draggable;
        public bool drawShadow = true;
        public bool doWindowBackground = true;
        public bool focusWhenOpened = true;

        /// <summary>
        /// Rows drawn by this window's last draw.
        /// </summary>
        public List<GuiRow> LastRows = new List<GuiRow>();

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        protected virtual float Margin => 18f;

        public static readonly Vector2 CloseButSize = new Vector2(120f, 40f);

        public bool IsOpen => Find.WindowStack.IsOpen(this);

        public abstract void DoWindowContents(Rect inRect);

        public virtual void PreOpen()
        {
            Vector2 size = InitialSize;
            windowRect = new Rect((UI.screenWidth - size.x) / 2f, (UI.screenHeight - size.y) / 2f, size.x, size.y);
        }

        public virtual void PostOpen()
        {
        }

        public virtual void PreClose()
        {
        }

        public virtual void PostClose()
        {
        }

        public virtual void Close(bool doCloseSound = true)
        {
            Find.WindowStack.TryRemove(this, doCloseSound);
        }

        /// <summary>
        /// Unlike RimWorld, this draw reads none of drawShadow, doWindowBackground, draggable,
        /// resizeable, closeOnAccept or closeOnCancel. It draws only the title, the X, the contents
        /// and the Close button.
        /// </summary>
        public virtual void WindowOnGUI()
        {
            GUI.BeginGroup(windowRect);
            if (!string.IsNullOrEmpty(optionalTitle))
            {
                Widgets.Label(new Rect(Margin, 4f, windowRect.width - Margin * 2f, 24f), optionalTitle);
            }

            if (doCloseX && Widgets.ButtonText(new Rect(windowRect.width - 30f, 4f, 26f, 26f), "X"))
            {
                Close();
            }

            var inner = new Rect(Margin, Margin, windowRect.width - Margin * 2f, windowRect.height - Margin * 2f);
            if (doCloseButton)
            {
                inner.height -= CloseButSize.y + 10f;
            }

            GUI.BeginGroup(inner);
            DoWindowContents(new Rect(0f, 0f, inner.width, inner.height));
            GUI.EndGroup();
            if (doCloseButton && Widgets.ButtonText(new Rect(windowRect.width / 2f - CloseButSize.x / 2f, windowRect.height - Margin - CloseButSize.y, CloseButSize.x, CloseButSize.y), "Close"))
            {
                Close();
            }

            GUI.EndGroup();
        }
    }

    /// <summary>
    /// Open windows, the last added on top.
    /// </summary>
    public partial class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();

        public IList<Window> Windows => windows.AsReadOnly();

        public int Count => windows.Count;

        public Window Top => windows.Count == 0 ? null : windows[windows.Count - 1];

        public void Add(Window window)
        {
            if (window.onlyOneOfTypeAllowed)
            {
                TryRemove(window.GetType());
            }

            window.PreOpen();
            windows.Add(window);
            window.PostOpen();
        }

        /// <summary>
        /// doCloseSound is not read here, whereas RimWorld plays the window's close sound when it
        /// is true.
        /// </summary>
        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!windows.Contains(window))
            {
                return false;
            }

            window.PreClose();
            windows.Remove(window);
            window.PostClose();
            return true;
        }

        public bool TryRemove(Type windowType, bool doCloseSound = true)
        {
            bool removed = false;
            foreach (Window window in windows.ToArray())
            {
                if (window.GetType() == windowType)
                {
                    removed |= TryRemove(window, doCloseSound);
                }
            }

            return removed;
        }

        public bool IsOpen(Window window)
        {
            return windows.Contains(window);
        }

        public bool IsOpen<T>()
        {
            return WindowOfType<T>() != null;
        }

        public T WindowOfType<T>()
        {
            foreach (Window window in windows)
            {
                if (window is T typed)
                {
                    return typed;
                }
            }

            return default;
        }

        /// <summary>
        /// One GUI pass over a window: the queued input becomes the current event, the window draws,
        /// and its rows are kept in LastRows.
        /// </summary>
        public List<GuiRow> DrawWindow(Window window)
        {
            GuiRecorder.BeginPass();
            try
            {
                window.WindowOnGUI();
            }
            finally
            {
                window.LastRows = new List<GuiRow>(GuiRecorder.Rows);
                GuiRecorder.EndPass();
            }

            return window.LastRows;
        }
    }

    /// <summary>
    /// The options window of one mod: its category as title, then the mod's own contents; closing it
    /// writes the mod's settings.
    /// </summary>
    public partial class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod forMod)
        {
            mod = forMod;
            doCloseButton = true;
            forcePause = true;
            absorbInputAroundWindow = true;
        }

        public Mod Mod => mod;

        public override Vector2 InitialSize => new Vector2(900f, 700f);

        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), mod.SettingsCategory());
            Text.Font = GameFont.Small;
            mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f));
        }

        public override void PreClose()
        {
            base.PreClose();
            mod.WriteSettings();
        }
    }
}
