/*
 * Picks ride animation names and board behaviours from a board's style, where a null board counts
 * as a longboard; direction 0 plays the plain ride clip, and otherwise its sign picks left or
 * right.
 */
using System;
using GTA.Math;internal enum SurfStyle{Longboard,Midlength,Shortboard}
static class SurfAnimations{internal static SurfStyle Style(PriretoBoard board){return board==null?SurfStyle.Longboard:board.Style;}
internal static string Ride(SurfStyle style,int direction){if(direction==0){return "surf_ride";}
return (style==SurfStyle.Shortboard?"surf_ride_":"surf_long_carve_")+(direction>0?"left":"right");}
internal static bool Turtle(SurfStyle style){return style!=SurfStyle.Shortboard;}
/// <summary>
/// Nose riding needs a longboard, plus the board's own flag when one is given.
/// </summary>
internal static bool Nose(PriretoBoard board){return Style(board)==SurfStyle.Longboard&&(board==null||board.NoseRide);}}
