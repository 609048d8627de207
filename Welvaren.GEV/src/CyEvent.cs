/*
 * Declares CyEvent as a CySynchro that adds no members of its own.
 */
namespace Welvaren.GEV
{
    internal class CyEvent : CySynchro
    {
    }
}
