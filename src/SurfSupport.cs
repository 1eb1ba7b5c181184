/*
 * Decides from three finite heights along the board whether the wave face is under it.
 */
using System;
/// <summary>
/// Rear must stand at least .12 above front (.078 on a longboard) and within .1 below center.
/// </summary>
static class SurfSupport{internal static bool Active(float rear,float center,float front,float headingDifference,bool longboard=false,bool ridingShortboard=false){if(float.IsNaN(rear)||float.IsNaN(center)||float.IsNaN(front)||float.IsInfinity(rear)||float.IsInfinity(center)||float.IsInfinity(front)||(!ridingShortboard&&!(Math.Abs(headingDifference)<88))){return false;}return rear-front>=(longboard?.078f:.12f)&&center-front>=(longboard?.01625f:.025f)&&rear>=center-.1f;}}
