namespace Pokeheim
{
    /// <summary>Indices into the six stats, as Mon.Stat takes them (HP is 0).</summary>
    public static class Stat
    {
        public const int Attack = 1, Defense = 2;
    }
}
