namespace JusAdBellum.CultureUnitLists
{
    /// <summary>
    /// The descriptors of the game's main cultures: troop ids by UnitType, each row of shares summing
    /// to exactly 1.
    /// </summary>
    public static class MainCultures
    {
        private static readonly float[][] Shares =
        {
            new[] { 0.5f, 0.25f, 0.125f, 0.125f, 0f },      // clan tier 3 and below
            new[] { 0.25f, 0.25f, 0.25f, 0.125f, 0.125f },  // clan tier 4
            new[] { 0.125f, 0.25f, 0.25f, 0.125f, 0.25f },  // clan tier 5
            new[] { 0.125f, 0.125f, 0.25f, 0.25f, 0.25f },  // clan tier 6 and above
            new[] { 0.5f, 0.5f, 0f, 0f, 0f },               // clans of another culture
        };

        public static readonly CultureDescriptor[] Descriptors =
        {
            new CultureDescriptor("Empire", new[] { "imperial_recruit", "imperial_infantryman", "imperial_trained_infantryman", "imperial_veteran_infantryman", "imperial_vigla_recruit" }, Shares),
            new CultureDescriptor("Sturgia", new[] { "sturgian_recruit", "sturgian_warrior", "sturgian_soldier", "sturgian_spearman", "sturgian_warrior_son" }, Shares),
            new CultureDescriptor("Aserai", new[] { "aserai_recruit", "aserai_tribesman", "aserai_footman", "aserai_infantry", "aserai_youth" }, Shares),
            new CultureDescriptor("Vlandia", new[] { "vlandian_recruit", "vlandian_footman", "vlandian_infantry", "vlandian_sergeant", "vlandian_squire" }, Shares),
            new CultureDescriptor("Battania", new[] { "battanian_volunteer", "battanian_clanwarrior", "battanian_trained_warrior", "battanian_picked_warrior", "battanian_highborn_youth" }, Shares),
            new CultureDescriptor("Khuzait", new[] { "khuzait_nomad", "khuzait_tribal_warrior", "khuzait_spearman", "khuzait_spear_infantry", "khuzait_noble_son" }, Shares),
        };
    }
}
