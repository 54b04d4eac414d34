/*
 * Whether a course module may be attempted again, as CoursePageViewModel's module reset command
 * decides it: OK (0, also the value the view model starts with) launches the player, every other
 * value names the rule that blocks the new attempt.
 */
namespace CaptivatePrime
{
    public enum ModuleResetStatus
    {
        /// <summary>Nothing blocks a new attempt.</summary>
        OK = 0,

        /// <summary>The module was completed successfully and attempts stop on success.</summary>
        SUCCESSFUL_STOP,

        /// <summary>The current attempt ends only on completion and has not been completed.</summary>
        NON_COMPLETED,

        /// <summary>The wait between attempts has not passed yet.</summary>
        COOL_OFF,

        /// <summary>All allowed attempts have been used.</summary>
        ATTEMPTS_OVER
    }
}
