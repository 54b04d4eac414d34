using System;
namespace CaptivatePrime.SwipeCardView.Core
{
    /// <summary>
    /// Marked Flags with power-of-two values, so positions can be combined and tested with bitwise
    /// checks; Start at zero means no flag is set.
    /// </summary>
    [Flags]
    public enum DraggingCardPosition
    {
        /// <summary>
        /// Default value
        /// </summary>
        Start = 0,

        /// <summary>
        /// Positioned under threshold "UnderLimit"
        /// </summary>
        UnderThreshold = 1,

        /// <summary>
        /// Positioned over threshold "OverLimit"
        /// </summary>
        OverThreshold = 2,

        /// <summary>
        /// Removed card of the stack, under threshold
        /// </summary>
        FinishedUnderThreshold = 4,

        /// <summary>
        /// Removed card of the stack, over threshold
        /// </summary>
        FinishedOverThreshold = 8
    }
}
