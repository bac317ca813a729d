/*
 * Loads the Omnitrix selector's layered dial art and command icons once at startup, caches form
 * silhouettes, and maps the dial's window area onto any dial rectangle. Most layers are optional,
 * so a missing one is null. Callers check HasLayeredArt to decide whether the layered dial can be
 * drawn.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    /// <summary>
    /// The attribute makes RimWorld run the static initializers on the main thread at startup,
    /// where texture loading has to happen.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class OmnitrixSelectorTextures
    {
        private const string BasePath = "UI/OmnitrixSelector/";
        private static readonly Dictionary<string, Texture2D> SilhouetteCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Window position and size, given as fractions of the dial rectangle.
        /// </summary>
        private static readonly Rect WindowRectNormalized = new Rect(0.279f, 0.279f, 0.441f, 0.441f);

        /// <summary>
        /// Passing false makes a missing texture return null without logging an error.
        /// </summary>
        public static readonly Texture2D DialBase = ContentFinder<Texture2D>.Get(BasePath + "DialBase", false);
        public static readonly Texture2D WindowBack = ContentFinder<Texture2D>.Get(BasePath + "WindowBack", false);
        public static readonly Texture2D WindowMask = ContentFinder<Texture2D>.Get(BasePath + "WindowMask", false);
        public static readonly Texture2D DialOverlay = ContentFinder<Texture2D>.Get(BasePath + "DialOverlay", false);
        public static readonly Texture2D ArrowLeft = ContentFinder<Texture2D>.Get(BasePath + "ArrowLeft", false);
        public static readonly Texture2D ArrowRight = ContentFinder<Texture2D>.Get(BasePath + "ArrowRight", false);
        /// <summary>
        /// The ready icon passes true, so a missing file is reported as an error.
        /// </summary>
        public static readonly Texture2D OmnitrixReady = ContentFinder<Texture2D>.Get("Things/Item/Omnitrix", true);
        public static readonly Texture2D OmnitrixCooldown = ContentFinder<Texture2D>.Get("Things/Item/OmnitrixCooldown", false);

        /// <summary>
        /// The window mask and the arrows are not required for the layered art.
        /// </summary>
        public static bool HasLayeredArt => DialBase != null && WindowBack != null && DialOverlay != null;

        /// <summary>
        /// Example: a 200 by 200 dial at (10, 10) gives a window at (65.8, 65.8) sized 88.2 by
        /// 88.2.
        /// </summary>
        public static Rect GetWindowRect(Rect dialRect)
        {
            return new Rect(
                dialRect.x + (dialRect.width * WindowRectNormalized.x),
                dialRect.y + (dialRect.height * WindowRectNormalized.y),
                dialRect.width * WindowRectNormalized.width,
                dialRect.height * WindowRectNormalized.height);
        }

        public static Texture2D GetSilhouette(FormDef form)
        {
            if (form == null)
            {
                return BaseContent.BadTex;
            }

            // Keyed by defName. The fallback texture is cached too, so GetButtonIcon runs at most
            // once per form.
            if (SilhouetteCache.TryGetValue(form.defName, out Texture2D cached))
            {
                return cached ?? BaseContent.BadTex;
            }

            Texture2D resolved = form.GetButtonIcon() ?? BaseContent.BadTex;
            SilhouetteCache[form.defName] = resolved;
            return resolved;
        }

        public static Texture2D GetOmnitrixCommandIcon(bool isOnCooldown)
        {
            // Without cooldown art, the ready icon is also shown during cooldown.
            if (isOnCooldown && OmnitrixCooldown != null)
            {
                return OmnitrixCooldown;
            }

            return OmnitrixReady ?? BaseContent.BadTex;
        }
    }
}
