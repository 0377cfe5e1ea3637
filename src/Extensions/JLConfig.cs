/*
 * Provides a weighted random index pick and a small logging facade used by the patches. Log first
 * drops whole JLT categories, then prefixes the category name and sends the text to Harmony's file
 * log, to the on-screen message feed, or nowhere, according to the static RouteTo. RouteTo starts
 * as TO_FILE, the enum's zero value, and only the routeLogs console command changes it.
 */
using JusAdBellum.Patches;
using System;
using System.Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace JusAdBellum.Extensions
{
    /// <summary>
    /// Log categories; in Log only Core, Units and any unlisted value are written, and the rest
    /// return early.
    /// </summary>
    public enum JLT { Core, Units, AIRecruitment, RecruitmentUI, UpdateRecruits, Debug, numberOfVolunteers, TutorialPatches }

    internal class WeightedRandom
    {
        /// <summary>
        /// Walks the weights from the last index down, subtracting each weight the roll exceeds.
        /// For weights {0.5, 0.3, 0.2} and a roll of 0.6: 0.6 &gt; 0.2 leaves 0.4, 0.4 &gt; 0.3
        /// leaves 0.1, and 0.1 &lt;= 0.5 returns 0. If the roll outlasts every weight, or the array
        /// is empty, i ends at -1 and 0 is returned.
        /// </summary>
        public static int GetNumberWeighted(float[] weights)
        {
            float numberRandomly = MBRandom.RandomFloat;
            int i;
            for (i = weights.Length - 1; i >= 0; i--)
            {
                if (numberRandomly <= weights[i])
                    break;
                else
                    numberRandomly -= weights[i];
            }
            return i < 0 ? 0 : i;
        }
    }

    public class JL
    {
        private enum LogRouting { TO_FILE, ON_SCREEN, TO_DEV_NULL }
        private static LogRouting RouteTo;

        private JL()
        {
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to this and the other marked wrappers from builds
        /// without DEBUG; LogUnits has no such mark, so its calls remain in every build.
        /// </summary>
        [Conditional("DEBUG")]
        public static void LogAI(string input)
        {
            Log(JLT.AIRecruitment, input);
        }

        [Conditional("DEBUG")]
        public static void LogCore(string input)
        {
            Log(JLT.Core, input);
        }

        public static void LogUnits(string input)
        {
            Log(JLT.Units, input);
        }

        [Conditional("DEBUG")]
        public static void LogUI(string input)
        {
            Log(JLT.RecruitmentUI, input);
        }

        [Conditional("DEBUG")]
        public static void LogUR(string input)
        {
            Log(JLT.UpdateRecruits, input);
        }

        [Conditional("DEBUG")]
        public static void LogD(string input)
        {
            Log(JLT.Debug, input);
        }

        public static void Log(JLT logtype, string input)
        {
            switch (logtype)
            {
                case JLT.numberOfVolunteers:
                case JLT.RecruitmentUI:
                case JLT.AIRecruitment:
                case JLT.TutorialPatches:
                case JLT.UpdateRecruits:
                case JLT.Debug:
                    return;
                case JLT.Core:
                case JLT.Units:
                default:
                    break;
            }
            input = logtype.ToString() + " :: " + input;
            if (RouteTo == LogRouting.TO_FILE)
                HarmonyLib.FileLog.Log(input);
            else if (RouteTo == LogRouting.ON_SCREEN)
                InformationManager.DisplayMessage(new InformationMessage(input));
        }

        [TaleWorlds.Library.CommandLineFunctionality.CommandLineArgumentFunction("routeLogs", "jas")]
        public static string RouteLogging(System.Collections.Generic.List<string> args)
        {
            string input = "";
            try
            {
                input = args[0];
            }
            catch
            {
                return "error no arg given";
            }

            // A missing argument returns its own message, and only a value that parses changes
            // RouteTo.
            if (!Enum.TryParse(input, out LogRouting route))
                return "wrong enum value " + input;
            RouteTo = route;
            return "success";
        }
    }
}
