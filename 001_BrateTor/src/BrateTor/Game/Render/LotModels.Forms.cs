/*
 * Lists the style variants for each lot building type and gives facade colour functions that map a
 * point (u, v) to a colour.
 */
using Godot;
using BrateTor.Sim;
namespace BrateTor.Game.Render;

public static partial class LotModels
{
    enum HouseForm { Cottage, FrontGable, Ell, Hipped }

    enum RowForm   { Brownstone, Terrace, Painted, Bays }

    enum WalkUpForm { Block, Garden, Court, Stucco }

    enum FlatForm  { SideGable, Gables, Hipped, FlatRoof }

    enum ShopKind  { Grocer, Barber, Hardware, Baker }

    enum ManorForm { Colonial, Georgian, Tudor, Modern }

    enum MansionForm { Mansion, Colonial, Court, Modern }

    private sealed partial class FacadeKit
    {
        internal Rgb WindowRow(float u, float v)
        {
            // Below v 9, the first 1.5 units of every 14-unit span stay wall between windows;
            // adding 200 keeps the remainder non-negative for u down to -200.
            return v < 9f && (u + 200f) % 14f >= 1.5f ? window.Invoke(u, v) : wall.Invoke(u, v);
        }

        internal Rgb BandedFront(float u, float v)
        {
            // The band covers v from 9 up to 10.5.
            return v >= 9f && v < 10.5f ? band : v < PipeWall ? street0.Invoke(u, v) : wall.Invoke(u, v);
        }
    }
}
