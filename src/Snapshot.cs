using System.Collections.Generic;

namespace LanleNia
{
    class Snapshot
    {
        public AudioState Audio;
        /// <summary>
        /// Silent is only consulted when nothing is playing and there is no average.
        /// </summary>
        public bool Silent;             // toute la sortie est coupée : on arrête de compter
        public double MaxSpl;           // niveau au volume maître
        public AppInfo LoudestApp;      // app dont le volume est le plus haut
        public double MaxSplApp;        // son niveau
        public bool Playing;            // flux vivant récent
        public double LiveSpl;          // pseudo-dB(A), instantané, pour l'affichage
        public DoseTracker Dose;
        public bool HasAvg; public double AvgSpl; // moyenne en cours

        public string Unit = "dBA";

        // Niveau retenu pour l'exposition : moyenne en cours, à défaut
        // l'instantané pendant l'écoute ; hors écoute, le niveau de l'app
        // la plus forte ou du volume maître. NaN si rien n'est mesurable.
        public double ExposureLevel
        {
            get
            {
                // During playback the average is preferred, and the instantaneous value is used
                // only until an average exists.
                if (Playing) return HasAvg ? AvgSpl : LiveSpl;
                if (HasAvg) return AvgSpl;
                // NaN tells callers that no exposure level is available rather than a level of
                // zero.
                if (Audio == null || !Audio.Ok || Silent) return double.NaN;
                return LoudestApp != null ? MaxSplApp : MaxSpl;
            }
        }
        public List<AppInfo> Apps = new List<AppInfo>();
    }
}
