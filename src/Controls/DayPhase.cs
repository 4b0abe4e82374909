/*
 * Four day phases, declared in order from morning through night.
 */
namespace BeldeMex.Controls;

public enum DayPhase
{
    Morning,

    Day,

    Evening,

    Night,
}
