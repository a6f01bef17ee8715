/*
 * Defines seven named categories; Core is first, with value zero.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

internal enum Cat
{
    Core,
    Experts,
    Shared,
    Embed,
    BigTable,
    Output,
    Other
}
