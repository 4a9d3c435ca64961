/*
 * Immutable A* search entry: node, incoming edge, parent index, value G and a lock count that
 * defaults to zero.
 */
using WELBEZO.Data.Models.Base;

namespace WELBEZO.Core.Models.Routes;

internal readonly record struct AStarRoute(Node Node, Edge EdgeFromParent, int Parent, double G, int Locks = 0);
