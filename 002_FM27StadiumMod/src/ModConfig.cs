/*
 * The stadium config file's data model, read and written by ConfigStore as JSON. ModConfig is the
 * file root and holds one StadiumConfig per key ("*", a stadium id or a club key). Each block
 * (pitch, stands with their slots, dugouts, lighting, LED boards with the goal animation, effects)
 * may be missing, and a null value inside a block means "game default". Every member is a property,
 * because System.Text.Json serialises properties only; the defaults below are what a block gets
 * when it is created fresh or read with the member left out.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FM27StadiumMod
{
    /// <summary>Root of the stadium config file.</summary>
    public class ModConfig
    {
        /// <summary>
        /// Every stadium is its own entry: "*" for all stadiums without their own settings, a
        /// stadium id ("512") or a club key ("club:12/34"). Never null after a load.
        /// </summary>
        public Dictionary<string, StadiumConfig> Stadiums { get; set; } = new Dictionary<string, StadiumConfig>();
        /// <summary>Turns on faces and logos, game-advert capture, own-mode boards and dugout badges.</summary>
        public bool Experimental { get; set; }
    }

    /// <summary>One stadium's settings; a missing block leaves that part to the game.</summary>
    public class StadiumConfig
    {
        public PitchConfig Pitch { get; set; }
        public StandsConfig Stands { get; set; }
        public DugoutConfig Dugouts { get; set; }
        public AdsConfig Ads { get; set; }
        public LightingConfig Lighting { get; set; }
        public EffectsConfig Effects { get; set; }
    }

    public class PitchConfig
    {
        /// <summary>game, flat, stripes, checks, diagonal, circles or image; null = game.</summary>
        public string Pattern { get; set; }
        /// <summary>length or width; null = length.</summary>
        public string Direction { get; set; }
        /// <summary>Number of bands.</summary>
        public int Count { get; set; } = 20;
        /// <summary>Checks across the pitch; null = Count × 0.65.</summary>
        public int? CountAcross { get; set; }
        public float? Intensity { get; set; }
        /// <summary>Pattern amplitude.</summary>
        public float Strength { get; set; } = 0.16f;
        /// <summary>Greyscale picture (relative to the data folder) for the image pattern.</summary>
        public string Image { get; set; }
        /// <summary>natural, hybrid, artificial, sparse, village or dirt; null = natural.</summary>
        public string Surface { get; set; }
        /// <summary>Undersoil heating: no snow or frost, little wear.</summary>
        public bool Heating { get; set; }
        /// <summary>Wear in percent; null = 100.</summary>
        public int? Wear { get; set; }
        public string GrassTint { get; set; }
        public string LineColor { get; set; }
        /// <summary>Line width in percent; null = 100.</summary>
        public int? LineWidth { get; set; }
        /// <summary>sharp, normal or chalk; null = normal.</summary>
        public string LineStyle { get; set; }
        /// <summary>grass, track, red, blue, grey or green; null = grass.</summary>
        public string Surround { get; set; }
    }

    public class StandsConfig
    {
        /// <summary>Rails and trims (the stands' primer colour).</summary>
        public string Color { get; set; }
        /// <summary>Per-side override of Color, slot → hex.</summary>
        public Dictionary<string, string> Sides { get; set; }
        public float? Strength { get; set; }
        public string SeatColor { get; set; }
        public string SeatSecondaryColor { get; set; }
        public string ConcreteColor { get; set; }
        /// <summary>default, no-ends, two-stands, three-stands or one-stand; null = default.</summary>
        public string Layout { get; set; }
        /// <summary>Target seat total.</summary>
        public int? Scale { get; set; }
        public bool? SeatsOnly { get; set; }
        /// <summary>Per-slot overrides: top, bottom, left, right, topLeft, topRight, bottomLeft, bottomRight.</summary>
        public Dictionary<string, StandSlotConfig> Slots { get; set; }
        /// <summary>none, turkey, team or custom; null = none.</summary>
        public string Flags { get; set; }
        public string[] FlagList { get; set; }
        /// <summary>top, bottom, ends or all; null = all.</summary>
        public string FlagSlots { get; set; }
        public bool? FlagPoles { get; set; }
        public bool? BigFlag { get; set; }
        /// <summary>left, right, ends, corner or opposite; null = none.</summary>
        public string Scoreboard { get; set; }
        /// <summary>led or classic; null = led.</summary>
        public string ScoreboardStyle { get; set; }
        /// <summary>One text spelled with seats on SeatTextSlot (null = top).</summary>
        public string SeatText { get; set; }
        public string SeatTextSlot { get; set; }
        /// <summary>Per-stand seat texts, slot → text; wins over SeatText.</summary>
        public Dictionary<string, string> SeatTexts { get; set; }
        public string SeatTextColor { get; set; }
        public string RoofColor { get; set; }
        public string RoofText { get; set; }
        /// <summary>Comma list of slots, e.g. "top,bottom"; null = top.</summary>
        public string RoofTextSlot { get; set; }
        public string RoofTextColor { get; set; }
        public string RoofTextBg { get; set; }
        /// <summary>front, roof or giant; null = front.</summary>
        public string RoofTextMode { get; set; }
        /// <summary>File in ads/ placed beside a giant roof text.</summary>
        public string RoofLogo { get; set; }
    }

    public class StandSlotConfig
    {
        /// <summary>Seats; 0 = no stand.</summary>
        public int? Capacity { get; set; }
        /// <summary>Age in years.</summary>
        public int? Age { get; set; }
        public bool? Roof { get; set; }
        public bool? Renovation { get; set; }
        /// <summary>Hides the stand object in the live stadium.</summary>
        public bool? Hidden { get; set; }
    }

    public class DugoutConfig
    {
        /// <summary>Chair colours A, B and C.</summary>
        public string[] SeatColors { get; set; }
        public string BodyColor { get; set; }
        /// <summary>modern or box; null = the game's dugouts.</summary>
        public string Style { get; set; }
        /// <summary>club (team logo) or a file in ads/; null = none.</summary>
        public string Badge { get; set; }
    }

    public class LightingConfig
    {
        /// <summary>Floodlight colour temperature; null = the game's.</summary>
        public int? Kelvin { get; set; }
        /// <summary>Floodlight brightness in percent; null = 100.</summary>
        public int? Intensity { get; set; }
        /// <summary>Sun and sky in percent; null = 100.</summary>
        public int? Sun { get; set; }
        public string Color { get; set; }
    }

    /// <summary>LED boards. A stadium without this block keeps the game's boards, so a fresh block
    /// starts switched off, with every part ready once it is switched on.</summary>
    public class AdsConfig
    {
        public bool Enabled { get; set; }
        public bool Pitchside { get; set; } = true;
        public bool Stands { get; set; } = true;
        public bool LedDots { get; set; }
        public bool NextMatch { get; set; } = true;
        /// <summary>auto, cupsonly, always or never; null = auto.</summary>
        public string GameAds { get; set; }
        /// <summary>Number of board groups, 1 = all in sync.</summary>
        public int Variety { get; set; } = 1;
        /// <summary>mix, down, up, left, right, fade or none; null = mix.</summary>
        public string Transition { get; set; }
        /// <summary>Seconds each item stays on the board.</summary>
        public float Seconds { get; set; } = 6f;
        /// <summary>auto, league or game; null = auto.</summary>
        public string CentreBoard { get; set; }
        /// <summary>Allows league-name textures on the centre board.</summary>
        public bool LeagueBoard { get; set; } = true;
        /// <summary>full, split or mixed; null = split.</summary>
        public string BoardLayout { get; set; }
        public string[] Order { get; set; }
        public string[] Texts { get; set; }
        /// <summary>sport, condensed, impact, black or dot; null = sport.</summary>
        public string Font { get; set; }
        public string TextColor { get; set; }
        public string Background { get; set; }
        /// <summary>Logos side by side in the split layout.</summary>
        public int SideBySide { get; set; } = 3;
        /// <summary>Files in ads/; null or empty = all files.</summary>
        public string[] Logos { get; set; }
        public string[] Pinned { get; set; }
        /// <summary>File → size in percent.</summary>
        public Dictionary<string, int> LogoScales { get; set; }
        /// <summary>File → auto, none or hex.</summary>
        public Dictionary<string, string> LogoBackgrounds { get; set; }
        /// <summary>File → [dx, dy] in LED pixels.</summary>
        public Dictionary<string, int[]> LogoOffsets { get; set; }
        /// <summary>Paths relative to ads/library.</summary>
        public string[] Library { get; set; }
        public string SponsorClub { get; set; }
        public string[] SponsorNames { get; set; }
        public string[] SponsorsOff { get; set; }
        /// <summary>Indexes of switched-off game adverts.</summary>
        public int[] ClubAdsOff { get; set; }
        /// <summary>Runtime flag, never saved: skip the ads/ folder logos.</summary>
        [JsonIgnore] public bool NoFolderLogos { get; set; }
        public bool Lineup { get; set; } = true;
        public bool Subs { get; set; } = true;
        public GoalLedConfig Goal { get; set; }
    }

    public class GoalLedConfig
    {
        public bool Enabled { get; set; } = true;
        /// <summary>Goal word; null, "GOOOOL" or "auto" = the user's nation's word.</summary>
        public string Text { get; set; }
        public float Seconds { get; set; } = 10f;
        public string Slogan { get; set; }
        /// <summary>Non-blank: a test goal with this name on every config change.</summary>
        public string TestScorer { get; set; }
    }

    /// <summary>Only an explicit false turns an effect off, so each one starts on.</summary>
    public class EffectsConfig
    {
        public bool Confetti { get; set; } = true;
        public bool LightShow { get; set; } = true;
        public bool Fireworks { get; set; } = true;
    }
}
