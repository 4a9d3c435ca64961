/*
 * Holds a route's edge list and G, RHS and H values, with Key computed as min(G, RHS) plus H.
 */
namespace WELBEZO.Core.Models.Routes
{
    internal class DStarRoute
    {
        internal double G { get; set; }
        internal double RHS { get; set; }
        internal double H { get; set; }
        internal double Key => Math.Min(G, RHS) + H;
        internal List<Data.Models.Base.Edge> Edges { get; set; } = [];
    }
}
