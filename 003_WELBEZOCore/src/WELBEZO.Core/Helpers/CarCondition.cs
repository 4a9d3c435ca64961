/*
 * Declares a callback that checks a Car, returns nullable bool, and updates caller state by
 * reference.
 */
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Core.Helpers;

internal delegate bool? CarStateHandler<TState>(Car car, ref TState state);
