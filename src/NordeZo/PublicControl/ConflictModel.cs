/*
 * Declares the conflict choices, Continue or RollBack, as an enum.
 */
namespace NordeZo.PublicControl
{
    public enum ConflictModel { Continue, RollBack };
}
