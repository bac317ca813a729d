/*
 * Crashes a meteorite carrying the Omnitrix near the centre of a player home map and sends a
 * positive letter pointing at the landing cell. GameComponent_OmnitrixStart fires it once early in
 * a game and counts it as done only when this worker returns true.
 */
using RimWorld;
using Verse;

namespace Belritec.Ben10
{
    public class IncidentWorker_OmnitrixMeteorite : IncidentWorker
    {
        protected override bool CanFireNowSub(IncidentParms parms)
        {
            return parms.target is Map map && map.IsPlayerHome;
        }

        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = parms.target as Map;
            if (map == null)
            {
                return false;
            }

            // Searches up to 40 cells from the map centre for a standable, unroofed cell with no
            // building on it. If none is found, the incident fails and nothing spawns.
            if (!CellFinder.TryFindRandomCellNear(
                    map.Center,
                    map,
                    40,
                    cell => cell.Standable(map)
                        && !cell.Roofed(map)
                        && cell.GetEdifice(map) == null,
                    out IntVec3 spawnCell))
            {
                return false;
            }

            if (Ben10DefOf.Belritec_Ben10_Omnitrix == null)
            {
                Log.Error("[Ben10] Could not find the Omnitrix ThingDef.");
                return false;
            }

            Thing omnitrix = ThingMaker.MakeThing(Ben10DefOf.Belritec_Ben10_Omnitrix);
            // The device is the skyfaller's cargo and is left on the cell when the meteorite
            // lands.
            SkyfallerMaker.SpawnSkyfaller(ThingDefOf.MeteoriteIncoming, omnitrix, spawnCell, map);

            Find.LetterStack.ReceiveLetter(
                "Omnitrix Meteorite",
                "A strange meteorite has crashed near the colony. Inside lies a glowing archotech device: the Omnitrix. Bond with it to unlock the power of alien transformation.",
                LetterDefOf.PositiveEvent,
                new TargetInfo(spawnCell, map));

            return true;
        }
    }
}
