/*
 * Declares an empty, sealed, internal class that has no members or behavior.
 */
namespace SpawnBudget;

internal sealed class VpfArrivalMark
{
}
