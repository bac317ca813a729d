/*
 * Hides a transformed pawn's normal look: head, hair and beard nodes get a null graphic, and the
 * body and head apparel workers report that they cannot draw. Each patch acts only on a
 * transformed pawn and leaves every other pawn's rendering unchanged.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace Belritec.Ben10
{
	[HarmonyPatch(typeof(PawnRenderNode_Head), "GraphicFor")]
	public static class Patch_PawnRenderNode_Head_GraphicFor
	{
		[HarmonyPostfix]
		public static void Postfix(Pawn pawn, ref Graphic __result)
		{
			// A null graphic leaves the node nothing to draw, while the body node can still show
			// the form's texture.
			if (pawn != null && TransformationUtility.IsTransformed(pawn))
			{
				__result = null;
			}
		}
	}


	[HarmonyPatch(typeof(PawnRenderNode_Hair), "GraphicFor")]
	public static class Patch_PawnRenderNode_Hair_GraphicFor
	{
		[HarmonyPostfix]
		public static void Postfix(Pawn pawn, ref Graphic __result)
		{
			if (pawn != null && TransformationUtility.IsTransformed(pawn))
			{
				__result = null;
			}
		}
	}

	[HarmonyPatch(typeof(PawnRenderNode_Beard), "GraphicFor")]
	public static class Patch_PawnRenderNode_Beard_GraphicFor
	{
		[HarmonyPostfix]
		public static void Postfix(Pawn pawn, ref Graphic __result)
		{
			if (pawn != null && TransformationUtility.IsTransformed(pawn))
			{
				__result = null;
			}
		}
	}

	[HarmonyPatch(typeof(PawnRenderNodeWorker_Apparel_Body), "CanDrawNow")]
	public static class Patch_ApparelBody_CanDrawNow
	{
		[HarmonyPostfix]
		public static void Postfix(PawnDrawParms parms, ref bool __result)
		{
			// Only turns true into false, so apparel that is already hidden stays hidden and
			// nothing hidden is made visible.
			if (__result && parms.pawn != null && TransformationUtility.IsTransformed(parms.pawn))
			{
				__result = false;
			}
		}
	}

	[HarmonyPatch(typeof(PawnRenderNodeWorker_Apparel_Head), "CanDrawNow")]
	public static class Patch_ApparelHead_CanDrawNow
	{
		[HarmonyPostfix]
		public static void Postfix(PawnDrawParms parms, ref bool __result)
		{
			// Headgear is hidden by the same rule as body apparel.
			if (__result && parms.pawn != null && TransformationUtility.IsTransformed(parms.pawn))
			{
				__result = false;
			}
		}
	}
}
