/*
 * Describes one alien form as data filled in from XML defs, such as textures, the xenotype to
 * apply, timings, stat offsets and ability names. It adds small lookups over that data: a stat
 * offset for one stat, a lazily cached button icon, and flags that pick out two special forms by
 * defName.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;
using RimWorld;

namespace Belritec.Ben10
{
    public class FormDef : Def
    {
        public string texPathBody;
        public int uiOrder;
        public string buttonIconPath;
        public string defaultAbilityIconPath;
        public XenotypeDef xenotype;

        private Texture2D cachedButtonIcon;
        /// <summary>
        /// Scans the list linearly and returns the first entry for the stat; a null list, null stat
        /// or absent stat gives 0. For example, with one MoveSpeed entry of 1.2, MoveSpeed gives
        /// 1.2 and any other stat gives 0.
        /// </summary>
        public float GetStatOffset(StatDef stat)
        {
            if (statOffsets == null || stat == null) return 0f;
            for (int i = 0; i < statOffsets.Count; i++)
            {
                if (statOffsets[i].stat == stat) return statOffsets[i].value;
            }
            return 0f;
        }

        public Texture2D GetButtonIcon()
        {
            // The texture loads without reporting failure. A missing texture leaves the cache
            // null, so the lookup is retried on each call and BadTex is returned.
            if (cachedButtonIcon == null && !buttonIconPath.NullOrEmpty())
            {
                cachedButtonIcon = ContentFinder<Texture2D>.Get(buttonIconPath, false);
            }

            return cachedButtonIcon ?? BaseContent.BadTex;
        }

        /// <summary>
        /// Matches either the literal defName or the DefOf entry's defName when that def is loaded.
        /// </summary>
        public bool IsUpgradeForm => defName == "Belritec_Form_Upgrade" || defName == Ben10DefOf.Belritec_Form_Upgrade?.defName;
        public bool IsAlienXForm => defName == "Belritec_Form_AlienX" || defName == Ben10DefOf.Belritec_Form_AlienX?.defName;


        public Color bodyColor = Color.white;
        public float drawScale = 1.5f;
        /// <summary>
        /// Both timings are in ticks, at 2500 ticks per in-game hour: 15000 is six hours and 5000
        /// is two hours.
        /// </summary>
        public int transformDurationTicks = 15000;
        public int cooldownTicks = 5000;
        public List<StatModifier> statOffsets = new List<StatModifier>();
        public List<string> abilities = new List<string>();
    }

}
