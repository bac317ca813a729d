/*
 * While a pawn has an active form with a body texture path, the body render node draws that
 * texture instead of the normal body. Pawns without one keep the vanilla graphic.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    [HarmonyPatch(typeof(PawnRenderNode_Body), "GraphicFor")]
    public static class Patch_PawnRenderNode_Body_GraphicFor
    {
        [HarmonyPostfix]
        public static void Postfix(Pawn pawn, ref Graphic __result)
        {
            if (pawn == null) return;

            var activeTransformation = TransformationUtility.GetActiveTransformation(pawn);
            if (activeTransformation?.ActiveForm == null)
            {
                return;
            }

            var form = activeTransformation.ActiveForm;
            if (string.IsNullOrEmpty(form.texPathBody))
            {
                return;
            }

            // Graphic_Multi loads the directional textures under the path, at unit size with a
            // white tint. GraphicDatabase caches by these parameters, so repeated calls reuse one
            // graphic.
            try
            {
                __result = GraphicDatabase.Get<Graphic_Multi>(
                    form.texPathBody,
                    ShaderDatabase.Cutout,
                    Vector2.one,
                    Color.white);
            }
            catch (System.Exception ex)
            {
                // On failure the vanilla graphic is kept, and the error is logged once per form,
                // keyed by its shortHash.
                Log.ErrorOnce($"[Ben10] Failed to resolve body graphic for form {form.defName}: {ex.Message}", form.shortHash);
            }
        }
    }
}
