namespace RenteNix.Test;

/// <summary>Status holder; flight state is stored in player ZDO.</summary>
public sealed class ModerFlightStatus : StatusEffect
{
}
