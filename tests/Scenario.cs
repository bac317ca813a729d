// Test helper: a new game started through the example host, fed the example's commands.
using System.Collections.Generic;
using System.Linq;
using Belritec.Ben10.Example;
using Verse;

namespace Belritec.Ben10.Tests
{
    internal sealed class Scenario
    {
        public readonly Host Host = Host.Start();

        public List<string> Run(params string[] lines)
        {
            return lines.SelectMany(line => Host.Run(line)).ToList();
        }

        public T Named<T>(string name) where T : Thing
        {
            return (T)Host.Named(name);
        }

        /// <summary>
        /// A colonist at the cell who has used the Omnitrix and is bonded.
        /// </summary>
        public Pawn Bonded(string name, string cell)
        {
            Run("spawn Human " + name + " " + cell, "spawn Belritec_Ben10_Omnitrix Omni" + name + " " + cell, "use " + name + " Omni" + name, "tick 5");
            return Named<Pawn>(name);
        }

        /// <summary>
        /// Opens the dial, turns it with the right arrow to the form and transforms.
        /// </summary>
        public List<string> TransformInto(string pawn, string form)
        {
            var output = Run("click " + pawn + " \"Open Omnitrix\"", "window");
            for (int i = 0; i < 12 && !output.Any(row => row.EndsWith(": Transform into " + form)); i++)
            {
                output = Run("press UI/OmnitrixSelector/ArrowRight", "window");
            }

            return Run("press \"Transform into " + form + "\"", "window", "close", "tick 1");
        }
    }
}
