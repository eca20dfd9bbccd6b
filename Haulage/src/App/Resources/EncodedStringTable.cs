// Stands in for the strings the code hides behind these accessors: each returns its own name.
// Nothing is decoded and no text is guessed.
namespace App.Resources
{
    /// <summary>
    /// Internal static class, so these accessors are reachable only inside this assembly and hold
    /// no state.
    /// </summary>
    internal static class EncodedStringTable
    {
        /// <summary>
        /// Every accessor takes no arguments and returns a string literal spelled exactly like its
        /// own name, so GetCachedString7() yields "GetCachedString7".
        /// </summary>
        public static string GetCachedString7() => "GetCachedString7";
        public static string GetCachedString8() => "GetCachedString8";
        public static string GetCachedString9() => "GetCachedString9";
        public static string GetCachedString10() => "GetCachedString10";
        public static string GetCachedString11() => "GetCachedString11";
        public static string GetCachedString12() => "GetCachedString12";
        public static string GetCachedString13() => "GetCachedString13";
        public static string GetCachedString14() => "GetCachedString14";
        public static string GetCachedString15() => "GetCachedString15";
        public static string GetCachedString16() => "GetCachedString16";
        public static string GetCachedString17() => "GetCachedString17";
        public static string GetCachedString18() => "GetCachedString18";
        public static string GetCachedString19() => "GetCachedString19";
        public static string GetCachedString20() => "GetCachedString20";
        public static string GetCachedString21() => "GetCachedString21";
        public static string GetCachedString22() => "GetCachedString22";
        public static string GetCachedString23() => "GetCachedString23";
        public static string GetCachedString24() => "GetCachedString24";
        public static string GetCachedString25() => "GetCachedString25";
        /// <summary>
        /// Because each body is a constant literal, repeated calls return the same interned string
        /// instance. The calls can happen in any order and from any thread.
        /// </summary>
        public static string GetCachedString26() => "GetCachedString26";
        public static string GetCachedString27() => "GetCachedString27";
        public static string GetCachedString28() => "GetCachedString28";
        public static string GetCachedString29() => "GetCachedString29";
        public static string GetCachedString30() => "GetCachedString30";
        public static string GetCachedString31() => "GetCachedString31";
        public static string GetCachedString32() => "GetCachedString32";
        public static string GetCachedString33() => "GetCachedString33";
        public static string GetCachedString34() => "GetCachedString34";
        public static string GetCachedString35() => "GetCachedString35";
        public static string GetCachedString36() => "GetCachedString36";
        public static string GetCachedString37() => "GetCachedString37";
        public static string GetCachedString38() => "GetCachedString38";
        public static string GetCachedString39() => "GetCachedString39";
        public static string GetCachedString40() => "GetCachedString40";
        public static string GetCachedString41() => "GetCachedString41";
        public static string GetCachedString42() => "GetCachedString42";
        public static string GetCachedString43() => "GetCachedString43";
        public static string GetCachedString44() => "GetCachedString44";
        public static string GetCachedString45() => "GetCachedString45";
        public static string GetCachedString46() => "GetCachedString46";
        public static string GetCachedString47() => "GetCachedString47";
        public static string GetCachedString48() => "GetCachedString48";
        public static string GetCachedString49() => "GetCachedString49";
        public static string GetCachedString50() => "GetCachedString50";
        public static string GetCachedString51() => "GetCachedString51";
        public static string GetCachedString52() => "GetCachedString52";
        public static string GetCachedString53() => "GetCachedString53";
        public static string GetCachedString54() => "GetCachedString54";
        public static string GetCachedString55() => "GetCachedString55";
        public static string GetCachedString56() => "GetCachedString56";
        public static string GetCachedString57() => "GetCachedString57";
        public static string GetCachedString58() => "GetCachedString58";
        public static string GetCachedString59() => "GetCachedString59";
        public static string GetCachedString60() => "GetCachedString60";
        public static string GetCachedString61() => "GetCachedString61";
        /// <summary>
        /// The numeric suffixes run from 7 to 61 and then from 67 to 71. A caller has to name each
        /// accessor directly; it cannot derive one from an index.
        /// </summary>
        public static string GetCachedString67() => "GetCachedString67";
        public static string GetCachedString68() => "GetCachedString68";
        public static string GetCachedString69() => "GetCachedString69";
        public static string GetCachedString70() => "GetCachedString70";
        /// <summary>
        /// Like the others, this accessor returns its own name and nothing else.
        /// </summary>
        public static string GetCachedString71() => "GetCachedString71";
    }
}
