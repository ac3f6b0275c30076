/*
 * Holds the bestiary text shown in the terminal for Baldi.
 */
using Dawn;

namespace BaldiPlus;
class ExtraData {
    /// <summary>
    /// Passed to CreateBestiaryNode in the plugin's Awake. Doubled quotes inside this verbatim
    /// string produce literal quote marks.
    /// </summary>
    public static string baldiBestiary = 
@"Sigurd's Danger Level: 99%

Scientific Name: Professor Baldimore

""Great teacher due to his incredible hearing abilities! He can not only tell where any sound came from, but who made it too!""

This is the exact text we found in that other guy's office, and we struggle to understand what it truly means. He doesn't feel like anything we've seen before, as if he's from another realm of sorts. It's uncanny.
All we know is that he loves math, and has an odd obsession with giving us problems to solve. [MISSING] tried to reject his questions. None of us have seen him since. We did hear something resembling-
[CONNECTION TERMINATED]

Oh, hi! Let's play hide and seek! We'll surely have LOTS of fun together!";
}
