/*
 * Fires the Omnitrix meteorite incident once per game after a short delay. StartedNewGame or
 * LoadedGame arm a tick countdown while the saved fired flag is false. GameComponentTick counts it
 * down and calls TryFireMeteorite, which sets the flag only when the incident succeeds.
 */
using Verse;
using RimWorld;

namespace Belritec.Ben10
{
    public class GameComponent_OmnitrixStart : GameComponent
    {
        private bool hasFiredMeteorite;
        /// <summary>
        /// Not saved. A value of -1 means no countdown is running, and the countdown is armed again
        /// on each load until the flag is set.
        /// </summary>
        private int pendingDelay = -1;

        public GameComponent_OmnitrixStart(Game game) { }

        public override void StartedNewGame()
        {
            base.StartedNewGame();
            if (!hasFiredMeteorite)
            {
                pendingDelay = 600; // ~10 seconds
            }
        }

        public override void LoadedGame()
        {
            base.LoadedGame();
            if (!hasFiredMeteorite)
            {
                // Save missing start flag, force fire quickly
                pendingDelay = 300; // ~5 seconds
            }
        }

        public override void GameComponentTick()
        {
            base.GameComponentTick();

            if (pendingDelay < 0 || hasFiredMeteorite)
            {
                return;
            }

            // Decremented before the check, so a delay of 600 fires on the 600th tick.
            pendingDelay--;

            if (pendingDelay > 0)
            {
                return;
            }

            // Disarmed before the attempt, so a failed attempt is not retried until the game is
            // loaded again.
            pendingDelay = -1;
            TryFireMeteorite();
        }

        private void TryFireMeteorite()
        {
            if (hasFiredMeteorite)
            {
                return;
            }

            // Prefers the map being viewed and falls back to any player home map.
            Map targetMap = Find.CurrentMap ?? Find.AnyPlayerHomeMap;
            if (targetMap == null)
            {
                return;
            }

            IncidentDef incident = DefDatabase<IncidentDef>.GetNamedSilentFail("Belritec_Ben10_OmnitrixMeteorite");
            if (incident == null)
            {
                return;
            }

            IncidentParms parms = StorytellerUtility.DefaultParmsNow(incident.category, targetMap);
            if (incident.Worker.TryExecute(parms))
            {
                hasFiredMeteorite = true;
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref hasFiredMeteorite, "hasFiredMeteorite", false);
        }
    }
}
