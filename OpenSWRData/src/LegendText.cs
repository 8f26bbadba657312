using System;

namespace OpenSWR.Data;

// UIRC legend items are flat 16-bit words. Type 1/2 legend images
// are X,Y,Bitmap. Type 3 legend text is X,Y,String,Font,R,G,B.
public sealed record LegendText(
    ushort X, ushort Y, ushort String, ushort Font, ushort R, ushort G, ushort B)
    : LegendItem(3, X, Y)
{
    public override LegendText CloneItem() => this with { };
}
