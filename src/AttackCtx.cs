namespace Pokeheim;

/// <summary>
/// One boss attack in flight: who fires what at whom, in which fight. Dry runs only report who
/// would have been hit.
/// </summary>
internal class AttackCtx
{
    public PokeCreature Boss;
    public AttackDef Attack;
    public Character Target;
    public BossFight Fight;
    public bool Dry;
}
