namespace JusAdBellum.CultureUnitLists
{
    /// <summary>
    /// Indexes the share arrays: the culture's peasant troops of tiers 1 to 4, then its noble troop.
    /// </summary>
    public enum UnitType { Unit1, Unit2, Unit3, Unit4, NobleUnit }
}
