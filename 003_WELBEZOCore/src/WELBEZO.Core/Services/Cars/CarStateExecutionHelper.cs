/*
 * Runs a car through a chain of state handlers until one claims it, then optionally applies a
 * fallback transition. All handlers share one state value passed by reference, so each sees any
 * changes made by the handlers before it.
 */
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Core.Services.Cars
{
    /// <summary>
    /// A result of true marks the car as handled; false and null both mean not handled.
    /// </summary>
    internal delegate bool? CarStateHandler<TState>(Car car, ref TState state);

    internal static class CarStateExecutionHelper
    {
        /// <summary>
        /// Evaluation short-circuits: once a handler returns true, the later handlers are not
        /// called.
        /// </summary>
        internal static bool TryInvoke<TState>(
            Car car,
            ref TState state,
            CarStateHandler<TState> first,
            CarStateHandler<TState> second)
        {
            return IsHandled(first, car, ref state)
                || IsHandled(second, car, ref state);
        }

        internal static bool TryInvoke<TState>(
            Car car,
            ref TState state,
            CarStateHandler<TState> first,
            CarStateHandler<TState> second,
            CarStateHandler<TState> third,
            CarStateHandler<TState> fourth)
        {
            return IsHandled(first, car, ref state)
                || IsHandled(second, car, ref state)
                || IsHandled(third, car, ref state)
                || IsHandled(fourth, car, ref state);
        }

        internal static bool Transition(
            bool handled,
            Action transition)
        {
            return Transition(handled, transition, () => false);
        }

        /// <summary>
        /// Runs transition only when no handler took the car, but always evaluates resultFactory.
        /// As a result, the two-argument overload always returns false.
        /// </summary>
        internal static bool Transition(
            bool handled,
            Action transition,
            Func<bool> resultFactory)
        {
            if (!handled)
                transition();

            return resultFactory();
        }

        private static bool IsHandled<TState>(
            CarStateHandler<TState> handler,
            Car car,
            ref TState state)
        {
            bool? result = handler(car, ref state);
            return result == true;
        }
    }
}
